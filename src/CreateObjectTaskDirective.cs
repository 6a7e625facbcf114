/*
 * Packs an object's ID and type together with a create-objects configuration into a data-contract
 * task directive, so they can be serialized with a queued task and read back through GetConfs.
 */
using MFiles.VAF.AppTasks;
using MFilesAPI;
using System;
using System.Runtime.Serialization;

namespace ConsultingPropertyCalculator
{
    [DataContract]
    public class CreateObjectTaskDirective : TaskDirective, IObjIDDirective
    {
        public CreateObjectTaskDirective() { }

        /// <summary>
        /// A null objID throws at once, while a null configs is stored as it is.
        /// </summary>
        public CreateObjectTaskDirective(ObjID objID, CreateObjectsCalculationConfig configs) : this() {
            if (objID == null)
                throw new ArgumentNullException(nameof(objID));

            this.ObjectID = objID.ID;
            this.ObjectTypeID = objID.Type;
            this.Configurations = configs;
        }

        [DataMember]
        public int ObjectID { get; set; }
        [DataMember]
        public int ObjectTypeID { get; set; }
        [DataMember]
        public CreateObjectsCalculationConfig Configurations { get; set; }

        public CreateObjectsCalculationConfig GetConfs() {
            return Configurations;
        }
    }
}
