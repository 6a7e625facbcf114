/*
 * Holds one configured step for adjusting a base date or time: an operation, a time unit and an
 * amount. The amount comes either from FixedValue or from the property in Property, and DataType
 * chooses which. The editor conditions follow that choice: FixedValue is hidden unless DataType is
 * 'Fixed', and Property is shown only when DataType is 'From Metadata'.
 */
using MFiles.VAF.Configuration;
using System.Runtime.Serialization;

namespace ConsultingPropertyCalculator
{
    [DataContract]
    public class AddDateOrTimeConfig
    {
        /// <summary>
        /// With EmitDefaultValue false, a zero amount is left out of the stored configuration and
        /// reads back as 0.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        [JsonConfEditor(Hidden = false, HideWhen = ".parent._children{.key == 'DataType' && .value != 'Fixed' }", HelpText = "Value to add/remove from base value.")]
        public int FixedValue { get; set; }

        [DataMember(EmitDefaultValue = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        [MFPropertyDef(AllowEmpty = true)]
        [JsonConfEditor(Hidden = true, ShowWhen = ".parent._children{.key == 'DataType' && .value == 'From Metadata' }", IsRequired = false, DefaultValue = null, HelpText = "From which property the value is picked up.")]
        public MFIdentifier Property { get; set; }

        /// <summary>
        /// Despite the name, the editor offers three choices, including "Set". The initializer and
        /// the editor both default to "Increase". Plain DataMember means the value is always
        /// written out.
        /// </summary>
        [DataMember]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        [JsonConfEditor(Label = "Operation", TypeEditor = "options", Options = "{selectOptions:[\"Increase\",\"Decrease\",\"Set\"]}", DefaultValue = "Increase", HelpText = "Is value added or removed from the base value.")]
        public string IncreaseDecrease { get; set; } = "Increase";

        /// <summary>
        /// Stored as the exact option text. For example, "Business Days" is a single option string
        /// with a space, not two words to be parsed.
        /// </summary>
        [DataMember]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        [JsonConfEditor(TypeEditor = "options", Options = "{selectOptions:[\"Year\",\"Month\",\"Day\",\"Business Days\",\"Hour\",\"Minute\",\"Second\"]}", DefaultValue = "Day", HelpText = "Time unit that is added/removed from base value.")]
        public string Unit { get; set; } = "Day";

        /// <summary>
        /// The HideWhen and ShowWhen conditions on FixedValue and Property compare against these
        /// literal strings. Renaming an option without updating those conditions would leave the
        /// editor showing the wrong field.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        [JsonConfEditor(TypeEditor = "options", Options = "{selectOptions:[\"Fixed\",\"From Metadata\"]}", DefaultValue = "Fixed", HelpText = "Is amount set as fixed value, or is amount read from some propertyvalue.")]
        public string DataType { get; set; } = "Fixed";
    }
}
