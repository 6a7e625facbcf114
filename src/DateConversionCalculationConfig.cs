/*
 * Configures a conversion between a date property and its text form, in the direction chosen by
 * ConversionType. It uses a .NET custom date format string, an optional culture name, and, when
 * SetTimezone is enabled, a Windows time zone ID for the text side. The editor shows TextTimezone
 * only when SetTimezone is true.
 */
using System.Runtime.Serialization;
using MFiles.VAF.Configuration;

namespace ConsultingPropertyCalculator
{
    [DataContract]
    public class DateConversionCalculationConfig
    {
        /// <summary>
        /// Required property that supplies the value to convert.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        [MFPropertyDef(Required = true)]
        [JsonConfEditor(Label = "Value From", HelpText = "Source of date.")]
        public MFIdentifier ValueFrom { get; set; }

        /// <summary>
        /// Optional culture name such as 'fi-FI'. The help text says an empty value falls back to
        /// current or invariant culture.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        [JsonConfEditor(Label = "Language", HelpText = "Language selection can be used to specify what Culture Info is used when creating date and time representation with chosen \"String Format\". This is optional value - if left empty current / invariant culture is used instead. Examples: 'fi-FI', 'en-US', 'en-GB', 'sv-SE', 'de-DE'. More information: https://learn.microsoft.com/en-us/dotnet/api/system.globalization.cultureinfo?view=net-7.0")]
        public string Language { get; set; }

        /// <summary>
        /// Gates the editor visibility of TextTimezone. TextTimezone keeps its default value even
        /// while this is false.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        [JsonConfEditor(Label = "Set Timezone", HelpText = "", DefaultValue = false)]
        public bool SetTimezone { get; set; }

        /// <summary>
        /// Must be one of the two option strings exactly; the initializer matches the editor
        /// default "Date to String".
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        [JsonConfEditor(TypeEditor = "options", Label = "Conversion Type", Options = "{selectOptions:[\"String to Date\",\"Date to String\"]}", DefaultValue = "Date to String", HelpText = "")]
        public string ConversionType { get; set; } = "Date to String";

        /// <summary>
        /// With the default pattern, a day and month are written as two digits each with dot
        /// separators, then a four-digit year. The time follows as a 24-hour hour, a dot, minutes,
        /// a colon and seconds.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        [JsonConfEditor(Label = "String Format", DefaultValue = "dd.MM.yyyy HH.mm:ss", HelpText = "Date and time format can be modified freely. More information about format can be read from official documentation: https://docs.microsoft.com/en-us/dotnet/standard/base-types/custom-date-and-time-format-strings")]
        public string StringFormat { get; set; } = "dd.MM.yyyy HH.mm:ss";

        /// <summary>
        /// A Windows time zone ID, not an IANA name. Hidden unless SetTimezone is true, though the
        /// initializer sets a non-empty default either way.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        [JsonConfEditor(Hidden = true, ShowWhen = ".parent._children{.key == 'SetTimezone' && .value == true }", Label = "Timezone for Text", HelpText = "Windows timezone ID. Examples: 'UTC', 'FLE Standard Time', 'W. Europe Standard Time', 'Eastern Standard Time'. Full list: https://docs.microsoft.com/en-us/windows-hardware/manufacture/desktop/default-time-zones", DefaultValue = "FLE Standard Time")]
        public string TextTimezone { get; set; } = "FLE Standard Time";
    }
}
