/*
 * Lists file operation kinds; the single member carries a JsonConfEditor label.
 */
using MFiles.VAF.Configuration;

namespace ConsultingPropertyCalculator
{
	public enum FileOperationType
	{
		[JsonConfEditor(Label = "Prefix / Postfix")]
		PrefixPostfix
	}
}
