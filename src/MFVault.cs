/*
 * Holds one vault's name and GUID as a configuration entry that the editor labels by its name and
 * that only vault administrators may change.
 */
using MFiles.VAF.Configuration;
using System.Runtime.Serialization;

namespace ConsultingPropertyCalculator
{
	[DataContract]
	[JsonConfEditor( NameMember = "VaultName" )]
	public class MFVault
	{ 
		/// <summary>
		/// When either value is null, it is left out of the serialised data.
		/// </summary>
		[DataMember( EmitDefaultValue = false )]
		[Security( ChangeBy = SecurityAttribute.UserLevel.VaultAdmin )]
		[JsonConfEditor( Label = "Vault Name" )]
		public string VaultName { get; set; }

		[DataMember( EmitDefaultValue = false )]
		[Security( ChangeBy = SecurityAttribute.UserLevel.VaultAdmin )]
		[JsonConfEditor( Label = "Vault GUID" )]
		public string VaultGuid { get; set; }
	}
}
