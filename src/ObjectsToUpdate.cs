using MFiles.VAF.Common;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ConsultingPropertyCalculator
{
    public class ObjectToUpdateInfo
    {
        /// <summary>
        /// M-Files object to update.
        /// </summary>
        public ObjVerEx Object { get; set; }
        /// <summary>
        /// Indicates if this object should be updated on any changes to the triggered object.
        /// </summary>
        public bool TriggerMode { get; set; } = false;
        /// <summary>
        /// Value between 0 - .. used to calculate a delay for background workflow effect when trigger mode is on.
        /// </summary>
        public int DelayMinutes { get; set; } = 0;
        /// <summary>
        /// Holds the object together with its trigger flag and delay.
        /// </summary>
        public ObjectToUpdateInfo(ObjVerEx obj, bool triggerMode = false, int delayMinutes = 0)
        {
            this.Object = obj;
            this.TriggerMode = triggerMode;
            DelayMinutes = delayMinutes;
        }
    }

    /// <summary>
    /// List of objects to update.
    /// </summary>
    public class ObjectsToUpdate
    {
        // We are storing dictionary "Type,ObjectID" => objectInfo
        // This is required to update only once with TriggerMode collapsing e.g. in 100 trigger events from related objects
        private readonly Dictionary<string, ObjectToUpdateInfo> _objects;

        public ObjectsToUpdate()
        {
            _objects = new Dictionary<string, ObjectToUpdateInfo>();
        }

        /// <summary>
        /// Adds new objects to the update list.
        /// </summary>
        /// <param name="newObjects">List of new objects to add.</param>
        /// <param name="delayMinutes">Delay of processing in minutes (depends on the property calculation job interval being run).</param>
        /// <param name="triggerMode">Set to true, if objects will be updated on any update as related objects reference trigger.</param>
        public void AddObjects(List<ObjVerEx> newObjects, int delayMinutes, bool triggerMode = false)
        {
            foreach (var newObj in newObjects)
            {
                // The key leaves out the version, so several versions of one object collapse into
                // a single entry.
                var key = newObj.Type.ToString() + "," + newObj.ID.ToString();
                if (_objects.TryGetValue(key, out ObjectToUpdateInfo existingObject))
                {
                    // Trigger mode is only ever switched on when merging, never off.
                    if (triggerMode)
                        existingObject.TriggerMode = true;
                    // The shortest requested delay wins; with 5 and then 2 the entry keeps 2.
                    if (delayMinutes < existingObject.DelayMinutes)
                        existingObject.DelayMinutes = delayMinutes;
                }
                else
                {
                    // Only the first version seen is stored; later versions with the same key
                    // never replace it.
                    _objects[key] = new ObjectToUpdateInfo(newObj, triggerMode, delayMinutes);
                }
            }
        }

        public List<ObjectToUpdateInfo> GetAllObjects()
        {
            // A new list is returned, so changing it does not alter this collection.
            return _objects.Values.ToList();
        }
    }
}
