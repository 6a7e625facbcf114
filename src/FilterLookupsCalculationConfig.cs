/*
 * Configures removal of lookup values that fail a list of conditions. The values come either from
 * a chosen source property or, when none is chosen, from the target property itself.
 */
using System.Runtime.Serialization;
using MFiles.VAF.Configuration;

namespace ConsultingPropertyCalculator
{
    [DataContract]
    public class FilterLookupsCalculationConfig
    {
        /// <summary>
        /// AllowEmpty with a null default. Leaving this unset switches the source to the current
        /// values of Set Value To, per the help text.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        [MFPropertyDef(AllowEmpty = true)]
        [JsonConfEditor(Label = "Lookup values from", IsRequired = false, DefaultValue = null, HelpText = "Property which values are filtered. If empty, current values in Set Value To are used.")]
        public MFIdentifier LookUpValuesFrom { get; set; }

        /// <summary>
        /// Per the help text, a lookup that does not match the conditions is removed from the
        /// property.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        [JsonConfEditor(Label = "Conditions", HelpText = "If lookup does not match with conditions, it is removed from property.")]
        public System.Collections.Generic.List<ConditionsConfig> Condition { get; set; }
    }
}
