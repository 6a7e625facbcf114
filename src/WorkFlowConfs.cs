/*
 * Configuration entry that ties a list of object types to one workflow and its automatic state
 * transitions; the editor labels each entry by its workflow, and only system administrators can
 * change its members.
 */
using MFiles.VAF.Configuration;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace ConsultingPropertyCalculator
{
    [DataContract]
    [MFWorkflow(RefMember = "Workflow")]
    [JsonConfEditor(NameMember = "Workflow")]
    public class WorkFlowConfs
    {
        [DataMember(EmitDefaultValue = false)]
        [Security(ChangeBy = MFiles.VAF.Configuration.SecurityAttribute.UserLevel.SystemAdmin)]
        [MFObjType()]
        public List<MFIdentifier> ObjectTypes { get; set; }

        [MFWorkflow]
        [DataMember(EmitDefaultValue = false)]
        [JsonConfEditor()]
        [Security(ChangeBy = MFiles.VAF.Configuration.SecurityAttribute.UserLevel.SystemAdmin)]
        public MFIdentifier Workflow { get; set; }

        /// <summary>
        /// The transition list is read against the Workflow member above, through the same
        /// RefMember setting that the class uses.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        [JsonConfEditor(HelpText = "")]
        [Security(ChangeBy = MFiles.VAF.Configuration.SecurityAttribute.UserLevel.SystemAdmin)]
        [MFWorkflow(RefMember = "Workflow")]
        public List<AutomaticStateTransition> AutomaticStateTransitions { get; set; }
    }
}
