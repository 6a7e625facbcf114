/*
 * Configuration element naming a workflow and a target state within it; the class-level attribute
 * points at the Workflow member, and only system administrators can change either value.
 */
using MFiles.VAF.Configuration;
using System.Runtime.Serialization;

namespace ConsultingPropertyCalculator
{
    [DataContract]
    [MFWorkflow(RefMember = "Workflow")]
    public class ToAnotherWorkflow
    {
        [MFWorkflow]
        [DataMember(EmitDefaultValue = false)]
        [Security(ChangeBy = MFiles.VAF.Configuration.SecurityAttribute.UserLevel.SystemAdmin)]
        public MFIdentifier Workflow { get; set; }

        [DataMember(EmitDefaultValue = false)]
        [Security(ChangeBy = MFiles.VAF.Configuration.SecurityAttribute.UserLevel.SystemAdmin)]
        [MFState]
        public MFIdentifier ToState { get; set; }
    }
}
