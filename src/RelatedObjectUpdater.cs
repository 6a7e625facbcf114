/*
 * Keeps related-object configuration in order and turns a change on one object into updates for
 * the objects related to it. Validation and the configuration-modification step work on the
 * configuration alone: they report missing sections and fill in display names. At event time,
 * UpdateRelatedObjects checks the triggering object against the main condition. It then gathers
 * its related objects and keeps those that pass their own condition. The survivors go into a
 * shared ObjectsToUpdate, which merges repeated objects.
 */
using MFiles.VAF.Common;
using MFiles.VAF.Configuration;
using MFiles.VAF.Configuration.JsonAdaptersModelBinding;
using MFiles.VAF.Core;
using MFilesAPI;
using System;
using System.Collections.Generic;

namespace ConsultingPropertyCalculator
{
    public static class RelatedObjectUpdater
    {
        /// <summary>
        /// Reports an error and stops when the related object section is missing, because the next
        /// check reads through it. Otherwise, the only error it reports is a missing reference
        /// property.
        /// </summary>
        public static IEnumerable<ValidationFinding> ValidateRelatedObjectsToUpdate(RelatedObjectsToUpdate objectToUpdate)
        {
            // Check if sections are initialized
            if (objectToUpdate.RelatedObject == null)
            {
                yield return new ValidationFinding(ValidationFindingType.Error, "RelatedObject", "Related object configuration is not set.");
                yield break;
            }

            // At minimum, we need a reference property
            if (objectToUpdate.RelatedObject.ReferenceProperty == null)
            {
                yield return new ValidationFinding(ValidationFindingType.Error, "RelatedObject.ReferenceProperty", "Reference property must be selected.");
            }
        }

        /// <summary>
        /// A null configuration is left untouched. Otherwise it sets the summary name and the outer
        /// condition's names. The related object's own condition is named only when that section
        /// exists.
        /// </summary>
        public static void RelatedObjectConfigurationModification(Vault vault, RelatedObjectsToUpdate relatedObjects, ConditionFunctionality conditionFunctionality)
        {
            if (relatedObjects == null)
                return;

            SetNameForRelatedObject(vault, relatedObjects);
            conditionFunctionality.SetConditionNames(vault, relatedObjects.Condition);
            if (relatedObjects.RelatedObject != null)
                conditionFunctionality.SetConditionNames(vault, relatedObjects.RelatedObject.Condition);
        }

        private static void SetNameForRelatedObject(Vault vault, RelatedObjectsToUpdate relatedObjects)
        {
            if (relatedObjects.RelatedObject == null)
            {
                relatedObjects.Name = "Not Set";
                return;
            }

            // Builds "type, class, property" and always adds both separators, so an unset part
            // leaves an empty slot. With only the class unset, the result is "TypeName, ,
            // PropertyName".
            string name = "";
            try
            {
                if (relatedObjects.RelatedObject.ObjType != null)
                {
                    var ot = vault.ObjectTypeOperations.GetObjectType(relatedObjects.RelatedObject.ObjType.ID);
                    name += ot.NameSingular;
                }

                name += ", ";

                if (relatedObjects.RelatedObject.Class != null)
                {
                    var oc = vault.ClassOperations.GetObjectClass((int)relatedObjects.RelatedObject.Class);
                    name += oc.Name;
                }

                name += ", ";

                if (relatedObjects.RelatedObject.ReferenceProperty != null)
                {
                    var pd = PropertyDefCache.GetCache(vault).GetPropertyDef(relatedObjects.RelatedObject.ReferenceProperty.ID);
                    name += pd.Name;
                }
            }
            catch (Exception ex)
            {
                // A failure in any vault lookup replaces the partly built name entirely.
                name = "Error";
            }

            relatedObjects.Name = name;
        }

        /// <summary>
        /// Returns without queuing anything when the environment, configuration or related object
        /// section is null, or when the triggering object fails the main condition.
        /// </summary>
        public static void UpdateRelatedObjects(EventHandlerEnvironment env, RelatedObjectsToUpdate conf, ObjectsToUpdate objsToUpdate)
        {
            if (env == null || conf == null || conf.RelatedObject == null)
                return;

            var current = env.ObjVerEx;

            // Check if the main condition is met
            if (!ConditionFunctionality.CheckConditions(out _, current, conf.Condition))
                return;

            // Get related objects
            List<ObjVerEx> related;
            if (conf.RelatedObject.ReferenceType == ObjectReferenceType.Direct)
            {
                related = current.GetDirectReferences(conf.RelatedObject.ReferenceProperty, throwIfDanglingFound: false, includeGrandChildData: true);

                // Include objects that held reference in the PREVIOUS version but no longer do (deleted lookups).
                // GetDirectReferences only sees lookups present on the current version, so without this,
                // related objects whose reference was just deleted would never be updated.
                if (conf.RelatedObject.UpdateDeletedLookups && current.PreviousVersion != null)
                {
                    var previousReferences = current.PreviousVersion.GetDirectReferences(
                        conf.RelatedObject.ReferenceProperty,
                        throwIfDanglingFound: false,
                        includeGrandChildData: true);

                    // The previous version's references are appended even where they overlap the
                    // current ones. AddObjects keys by type and ID, so an object referenced in
                    // both versions is still queued once.
                    if (previousReferences != null && previousReferences.Count > 0)
                        related.AddRange(previousReferences);
                }
            }
            else
            {
                // Indirect mode uses the reference property with the configured object type and
                // class instead of reading the current object's own lookups.
                related = current.GetIndirectReferences(
                    conf.RelatedObject.ReferenceProperty,
                    conf.RelatedObject.ObjType,
                    conf.RelatedObject.Class);
            }

            if (related == null)
                return;

            // Check conditions for each related object
            var toUpdate = new List<ObjVerEx>();
            foreach (var rel in related)
            {
                // Passes the triggering object as context, so the related object's condition can
                // be evaluated against it.
                if (ConditionFunctionality.CheckConditions(out _, rel, conf.RelatedObject.Condition, current))
                {
                    toUpdate.Add(rel);
                }
            }

            // Add to update list
            if (toUpdate.Count > 0)
            {
                // An unset delay becomes 0 minutes. For an object already queued, AddObjects keeps
                // the smaller delay and turns trigger mode on if either request asked for it.
                objsToUpdate.AddObjects(toUpdate, conf.UpdateDelayMinutes.GetValueOrDefault(), conf.TriggerMode);
            }
        }
    }
}
