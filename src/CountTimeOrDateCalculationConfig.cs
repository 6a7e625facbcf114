/*
 * Configures a date or time count: one required base date or time property, plus an ordered list
 * of AddDateOrTimeConfig steps that each add, subtract or set an amount in a chosen unit.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using MFiles.VAF.Configuration;

namespace ConsultingPropertyCalculator
{
    [DataContract]
    public class CountTimeOrDateCalculationConfig
    {
        /// <summary>
        /// Marked Required in the editor, so configuration validation rejects an empty selection.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        [MFPropertyDef(Required = true)]
        [JsonConfEditor(Label = "Base Date or Time", HelpText = "This is the base date where time units are added.")]
        public MFIdentifier BaseDateOrTime { get; set; }

        /// <summary>
        /// EmitDefaultValue false drops a null list from the stored configuration. The list has no
        /// initializer, so consumers can see null when it is not configured.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        [JsonConfEditor(HelpText = "List of Time units that are added for Base Date or Time.")]
        public List<AddDateOrTimeConfig> DatesAndTimes { get; set; }
    }
}
