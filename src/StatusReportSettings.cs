/*
 * Holds the admin-only settings for status reporting as a data contract edited in the
 * configuration editor. Each member has EmitDefaultValue false, so a member is left out of the
 * saved JSON only while it holds its type default (false, null or 0).
 */
using System;
using System.Runtime.Serialization;
using MFiles.VAF.Configuration;
using MFiles.VAF.Configuration.JsonEditor;

namespace ConsultingPropertyCalculator
{
    [DataContract]
    public class StatusReportSettings
    {
        [DataMember(EmitDefaultValue = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.Admin)]
        [JsonConfEditor(Label = "Activated", DefaultValue = false, HelpText = "Enable status reporting to track stuck objects and errors.")]
        public bool Activated { get; set; }

        /// <summary>
        /// Stored as a plain string; nothing here checks that it is a valid GUID.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.Admin)]
        [JsonConfEditor(Label = "Status Object GUID", HelpText = "GUID of the vault object to use for status reports. The Comment property will be updated daily with any issues found.")]
        public string StatusObjectGUID { get; set; }

        /// <summary>
        /// AllowEmpty lets this setting be saved with no property chosen; the same applies to
        /// HasErrorsProperty.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.Admin)]
        [MFPropertyDef(AllowEmpty = true)]
        [JsonConfEditor(Label = "Has Stuck Objects Property", HelpText = "Boolean property on the status object. Set to Yes when stuck objects are detected. Use for notifications.")]
        public MFIdentifier HasStuckObjectsProperty { get; set; }

        [DataMember(EmitDefaultValue = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.Admin)]
        [MFPropertyDef(AllowEmpty = true)]
        [JsonConfEditor(Label = "Has Errors Property", HelpText = "Boolean property on the status object. Set to Yes when errors are logged. Use for notifications.")]
        public MFIdentifier HasErrorsProperty { get; set; }

        /// <summary>
        /// The initializer gives new instances 10; because the type default is 0, the value 10 is
        /// written out and only an explicit 0 would be omitted.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.Admin)]
        [JsonConfEditor(Label = "Max Objects Per Type", DefaultValue = 10, HelpText = "Maximum number of stuck objects to list per object type in the status report.")]
        public int MaxObjectsPerType { get; set; } = 10;

        /// <summary>
        /// Follows the same rule as MaxObjectsPerType: 24 is written to the JSON, while 0 would be
        /// dropped as the type default.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.Admin)]
        [JsonConfEditor(Label = "Stuck Threshold (hours)", DefaultValue = 24, HelpText = "Objects in the update queue longer than this threshold are considered stuck.")]
        public int StuckThresholdHours { get; set; } = 24;
    }
}
