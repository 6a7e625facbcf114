/*
 * Defines the root settings object of the application, built on ConfigurationBase, which gathers
 * the calculated property groups together with value list operations, background operations and
 * general settings.
 */
using MFiles.VAF.Configuration;
using MFiles.VAF.Configuration.JsonAdaptor;
using MFiles.VAF.Extensions.Configuration;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace ConsultingPropertyCalculator
{
	[DataContract]
	public class Configuration : ConfigurationBase
	{
		/// <summary>
		/// Starts as null and, with EmitDefaultValue false, stays out of the serialized output
		/// until a group is added; each list item is labelled "Calculated Property Group" in the
		/// editor.
		/// </summary>
		[DataMember(EmitDefaultValue = false)]
		[Security(ChangeBy = SecurityAttribute.UserLevel.System)]
		[JsonConfEditor(Label = "Calculation Rules", HelpText = "All calculation rules are defined in this section.", ChildName = "Calculated Property Group")]
		public List<ClassWithCalculatedProperties> Classes { get; set; } = null;

		[DataMember(EmitDefaultValue = false)]
		[Security(ChangeBy = SecurityAttribute.UserLevel.System)]
		[JsonConfEditor(Label = "Value List Operations", HelpText = "")]
		public ValuelistOperations ValuelistOperations { get; set; } = null;

		[DataMember(EmitDefaultValue = false)]
		[Security(ChangeBy = SecurityAttribute.UserLevel.System)]
		[JsonConfEditor(Label = "Background Operations", HelpText = "Collection of generic background operations.")]
		public BackgroundOperations BgOperations { get; set; } = null;

		/// <summary>
		/// Unlike the other members, this one starts as a new GeneralSettings instead of null.
		/// </summary>
		[DataMember(EmitDefaultValue = false)]
		[Security(ChangeBy = SecurityAttribute.UserLevel.System)]
		[JsonConfEditor(HelpText = "Under settings there is some general settings that affects how the application works.")]
		public GeneralSettings Settings { get; set; } = new GeneralSettings();
	}
}
