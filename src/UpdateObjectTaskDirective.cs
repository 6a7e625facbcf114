/*
 * Task directive that carries the object to update and, optionally, the object whose change
 * triggered the update, serialized with the task through its data contract.
 */
using MFiles.VAF.AppTasks;
using MFilesAPI;
using System;
using System.Runtime.Serialization;

namespace ConsultingPropertyCalculator
{
    [DataContract]
    public class UpdateObjectTaskDirective : TaskDirective, IObjIDDirective
    {
        public UpdateObjectTaskDirective()
            : base()
        {

        }

        public UpdateObjectTaskDirective(ObjID objID, ObjID triggeringObjID, bool triggerMode = false)
            : this()
        {
            // Only the target is required; without a triggering object, both triggering IDs keep
            // their default of zero.
            if (objID == null) throw new ArgumentNullException(nameof(objID));
            this.ObjectID = objID.ID;
            this.ObjectTypeID = objID.Type;

            this.TriggerMode = triggerMode;
            if (triggeringObjID != null)
            {
                this.TriggeringObjectID = triggeringObjID.ID;
                this.TriggeringObjectTypeID = triggeringObjID.Type;
            }
        }

        [DataMember]
        public int ObjectID { get; set; }

        [DataMember]
        public int ObjectTypeID { get; set; }

        [DataMember]
        public int TriggeringObjectID { get; set; }

        [DataMember]
        public int TriggeringObjectTypeID { get; set; }

        [DataMember]
        public bool TriggerMode { get; set; }

        /// <summary>
        /// Hides the base AttemptCount with its own serialized value. With EmitDefaultValue off,
        /// zero attempts and an unset FirstFailureUtc are left out of the stored directive.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public new int AttemptCount { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public DateTime FirstFailureUtc { get; set; } = default;
    }
}
