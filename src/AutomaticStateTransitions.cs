/*
 * Holds the top-level settings for alternative automatic state transitions: an Activated flag, a
 * list of per-workflow configurations and a list of vaults that limits where transitions apply.
 * Each member needs PowerUser level to change and is left out of serialization while at its type
 * default.
 */
using MFiles.VAF.Configuration;
using MFiles.VAF.Configuration.JsonAdaptor;
using MFiles.VAF.Configuration.NonSerializableDomain;
using System.Runtime.Serialization;
using System.Collections.Generic;

namespace ConsultingPropertyCalculator
{
    /// <summary>
    /// Prototype for automatic state transitions done in the background.
    /// </summary>
    [DataContract]
    public class AutomaticStateTransitions
    {

        [DataMember(EmitDefaultValue = false)]
        [SecurityAttribute(ChangeBy = SecurityAttribute.UserLevel.PowerUser)]
        [JsonConfEditor(
            Label = "Activated",
            HelpText = "",
            DefaultValue = false
        )]
        public bool Activated {get;set;}

        [DataMember(EmitDefaultValue = false)]
        [SecurityAttribute(ChangeBy = SecurityAttribute.UserLevel.PowerUser)]
        [JsonConfEditor(
            HelpText = "List of workflows using alternative automatic state transitions."
        )]
        public List<WorkFlowConfs> Workflows{get;set;}

        /// <summary>
        /// Per its help text an empty list means no vault restriction; a null list is also dropped
        /// from serialization by EmitDefaultValue = false.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        [SecurityAttribute(ChangeBy = SecurityAttribute.UserLevel.PowerUser)]
        [JsonConfEditor(
            HelpText = "List of vaults where state transitions are activated. If empty, transitions are always done."
        )]
        public List<MFVault> Vaults {get;set;}
    }
}
