using MFiles.VAF.Configuration;
using MFiles.VAF.Configuration.JsonAdaptor;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace ConsultingPropertyCalculator
{
	[DataContract]
	[JsonConfEditor(NameMember = "Name")]
	public class ClassWithCalculatedProperties
	{
		/// <summary>
		/// Point of this boolean is to separate classic single class calculations and customized groups.
		/// </summary>
		[DataMember]
		[Security(ChangeBy = SecurityAttribute.UserLevel.System)]
		[JsonConfEditor(DefaultValue = false, HelpText = "By default, groups are based on class. If you activate Custom Group, you can defined freely conditions for which object calculations are activated. ")]
		public bool CustomGroup { get; set; } = false;

		/// <summary>
		/// Class to which calculations rules are applied.
		/// </summary>
		[DataMember(EmitDefaultValue = false)]
		[Security(ChangeBy = SecurityAttribute.UserLevel.System)]
		[MFClass(AllowEmpty = true)]
		[JsonConfEditor(Hidden = false, HideWhen = ".parent._children{.key == 'CustomGroup' && .value == true }", IsRequired = false, DefaultValue = null, HelpText = "Calculations in this group are activated for objects of selected class.")]
		public MFIdentifier Class { get; set; } = null;

		/// <summary>
		/// Alternative to define class, you can define here completely different conditions.
		/// </summary>
		[DataMember(EmitDefaultValue = false)]
		[Security(ChangeBy = SecurityAttribute.UserLevel.System)]
		[JsonConfEditor(Label = "Group Conditions", Hidden = true, ShowWhen = ".parent._children{.key == 'CustomGroup' && .value == true}", IsRequired = false, DefaultValue = null,
		    HelpText = "Define your own conditions to activate this group. If Group Conditions is not set, calculations are activated for all objects in vault.")]
		public SearchConditionsJA GroupConditions { get; set; } = null;

		/// <summary>
		/// Configurations for property calculations and other actions.
		/// </summary>
		[DataMember(EmitDefaultValue = false)]
		[Security(ChangeBy = SecurityAttribute.UserLevel.System)]
		[JsonConfEditor(HelpText = "Here's configurations for property calculations and for other actions.")]
		public List<AutomaticValueProperty> Properties { get; set; } = null;

		/// <summary>
		/// If there's error cases detected, there's general message presented to the user. This is possible to do individually in error cases, but this is more optimized way of doing things.
		/// </summary>
		[DataMember(EmitDefaultValue = false)]
		[Security(ChangeBy = SecurityAttribute.UserLevel.System)]
		[JsonConfEditor(HelpText = "This is general error message showed with all defined Error Cases.")]
		public string GeneralErrorMessage { get; set; } = null;


		/// <summary>
		/// Rules for updating related objects to keep their calculated values up-to-date.
		/// </summary>
		[DataMember(EmitDefaultValue = false)]
		[JsonConfEditor(Label = "Update Related Objects", HelpText = "Sometimes property calculation depends on value of other object's property. If other object is updated, calculated propertyvalue might not be valid any more. Here you can set rules to update related objects to keep propertyvalues up-to-date.")]
		[Security(ChangeBy = SecurityAttribute.UserLevel.System)]
		public List<RelatedObjectsToUpdate> ObjectsToUpdate { get; set; } = null;

		/// <summary>
		/// Name of the configuration.
		/// </summary>
		[DataMember]
		[Security(ChangeBy = SecurityAttribute.UserLevel.System)]
		[JsonConfEditor(Hidden = true, DefaultValue = "New Group", HelpText = "")]
		public string Name { get; set; } = "New Group";

		/// <summary>
		/// Description of the group.
		/// </summary>
		[DataMember(EmitDefaultValue = false)]
		[Security(ChangeBy = SecurityAttribute.UserLevel.System)]
		[JsonConfEditor(IsRequired = false, DefaultValue = "", HelpText = "Describe why the group is set like it is.")]
		public string Description { get; set; } = "";

		/// <summary>
		/// Changes event handler usage between BeforeCheckInChanges and BeforeCheckInChangesFinalize. 
		/// </summary>
		[DataMember]
		[Security(ChangeBy = SecurityAttribute.UserLevel.System)]
		[JsonConfEditor(TypeEditor = "options", Label = "Calculation Event Handler (Experimental)", HelpText = "Use BeforeCheckInChangesFinalize whenever possible. BeforeCheckInChanges event handler can be used to change workflow state or to make calculation happen before state actions." +
		"Notice that if group is using BCIC event handler, group is automatically raised to the top of all BeforeCheckInChangesFinalize-groups.", Options = "{selectOptions:[\"BeforeCheckInChanges\",\"BeforeCheckInChangesFinalize\"]}", DefaultValue = "BeforeCheckInChangesFinalize")]
		[JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
		public EventHandlerTiming EventHandlerForPropertyCalculation { get; set; } = EventHandlerTiming.BeforeCheckInChangesFinalize;

		#region Validations

		/// <summary>
		/// Error cases for cancelling a save operation.
		/// </summary>
		[DataMember(EmitDefaultValue = false)]
		[Security(ChangeBy = SecurityAttribute.UserLevel.System)]
		[JsonConfEditor(HelpText = "Different error cases can be defined here. When any error case activates, user will get a digest message containing all found error cases.")]
		public List<ErrorCases> ErrorCases { get; set; } = new List<ErrorCases>();


		#endregion

		/// <summary>
		/// Guid to decide if array index is changed.
		/// </summary>
		[DataMember(Name = "arrayElementGuid", EmitDefaultValue = false, Order = 99)]
		[JsonConfEditor(TypeEditor = "guid", Hidden = true, IsRequired = true, ClearOnCopy = true)]
		public string ArrayElementGuid { get; set; } = Guid.NewGuid().ToString();

	}
}
