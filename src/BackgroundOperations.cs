/*
 * Groups the background-operation settings, namely the alternative state transition block and a
 * list of periodic automatic object update rules, each changeable only at PowerUser level.
 */
using MFiles.VAF.Configuration;
using MFiles.VAF.Configuration.JsonAdaptor;
using MFiles.VAF.Configuration.NonSerializableDomain;
using System.Runtime.Serialization;
using System.Collections.Generic;
using System;

namespace ConsultingPropertyCalculator
{
    [DataContract]
    public class BackgroundOperations
    {
        
        [DataMember(EmitDefaultValue = false)]
        [SecurityAttribute(ChangeBy = SecurityAttribute.UserLevel.PowerUser)]
        [JsonConfEditor(
            Label = "Alternative Automatic State Transitions"
        )]
        public AutomaticStateTransitions StateTransitions {get;set;}

        /// <summary>
        /// No initializer is set and a null list is omitted when serialized, so code reading this
        /// should expect null as well as an empty list.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        [SecurityAttribute(ChangeBy = SecurityAttribute.UserLevel.PowerUser)]
        [JsonConfEditor(
            Label = "Automatic Object Update",
            HelpText = "Create rules to update any objects periodically."
        )]
        public List<AutomaticObjectUpdate_Confs> AutomaticObjectUpdates {get;set;}
    }
}
