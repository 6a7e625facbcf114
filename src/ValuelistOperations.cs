/*
 * Declares the configuration shape for value list item validation: a list of rules, each with an
 * activation flag, a value list, a regular expression, a failure message and a description, all
 * editable only by admins. These types carry data only and contain no validation logic.
 */
using MFiles.VAF.Configuration;
using MFiles.VAF.Configuration.AdminConfigurations;
using MFiles.VAF.Configuration.JsonEditor;
using MFilesAPI;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
// ReSharper disable MemberCanBePrivate.Global, UnusedAutoPropertyAccessor.Global, ClassNeverInstantiated.Global
// ReSharper disable UnusedMember.Global, UseStringInterpolation, ArrangeAccessorOwnerBody

namespace ConsultingPropertyCalculator
{
    [DataContract]
    public class ValuelistOperations
    {
        [DataMember( EmitDefaultValue = false )]
        [Security(ChangeBy = SecurityAttribute.UserLevel.Admin)]
        [JsonConfEditor(Label = "Valuelist Item Validation")]
        public List<VLValidation> ValuelistValidation{ get; set; }
    }

    [DataContract]
    [JsonConfEditor(NameMember = nameof( Valuelist))]
    public class VLValidation
    {
        [DataMember( EmitDefaultValue = false )]
        [Security(ChangeBy = SecurityAttribute.UserLevel.Admin)]
        [JsonConfEditor(Label = "Activated", HelpText = "", DefaultValue = false)]
        public bool Activated{ get; set; }

        //Valuelist
        [DataMember(IsRequired = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.Admin)]
        [MFValueList(Required = false, AllowEmpty = true)]
        [JsonConfEditor(IsRequired = false)]
        public MFIdentifier Valuelist { get; set; }

        /// <summary>
        /// Starts as an empty string rather than null, and because only null is the type default,
        /// the empty value is still serialized.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.Admin)]
        [JsonConfEditor(Label = "RegExp", IsRequired = false, DefaultValue = "", TypeEditor = "placeholderText", HelpText = "C# style Regular Expression to define correctnes of Value.")]
        public string RegExp { get; set; } = "";

        [DataMember(EmitDefaultValue = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.Admin)]
        [JsonConfEditor(Label = "Message For Failed Validation", IsRequired = false, DefaultValue = "", TypeEditor = "placeholderText", HelpText = "Error message showed for user if new value is not passing validation.")]
        public string ValidationFailedMessage { get; set; } = "";

        [DataMember(EmitDefaultValue = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.Admin)]
        [JsonConfEditor(IsRequired = false, DefaultValue = "", HelpText = "Describe the validation rule. Environment tags [TAG] can be added for deployment filtering.")]
        public string Description { get; set; } = "";

        /// <summary>
        /// Each new rule gets a fresh GUID as its element identity, and ClearOnCopy clears it when
        /// a rule is copied so the copies do not share it. Order 99 places it after the other
        /// members when serialized.
        /// </summary>
        [DataMember(Name = "arrayElementGuid", EmitDefaultValue = false, Order = 99)]
        [JsonConfEditor(TypeEditor = "guid", Hidden = true, IsRequired = true, ClearOnCopy = true)]
        public string ArrayElementGuid { get; set; } = Guid.NewGuid().ToString();
    }
}
