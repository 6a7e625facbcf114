/*
 * Creates vault objects as a calculation on a triggering object: either new objects of a
 * configured type or copies of source objects. It can also write the resulting IDs back into a
 * lookup property of the triggering object. Calculate chooses between queuing a background task, a
 * single creation, or one creation per combination of lookup values read from the triggering
 * object. Each creation goes through CreateObjects, which may skip it when a duplicate search
 * finds a match. The constructor's fields steer every path, and whether backgroundJob is null
 * decides if progress is reported and if SetValueTo is written. Validate checks the configuration
 * ahead of use, including whether the target class's mandatory properties will be filled.
 */
using MFiles.VAF;
using MFiles.VAF.Common;
using MFiles.VAF.Configuration;
using System.Collections.Generic;
using MFilesAPI;
using System;
using System.Linq;

namespace ConsultingPropertyCalculator
{
    using ITaskProcessingJob = MFiles.VAF.AppTasks.ITaskProcessingJob<CreateObjectTaskDirective>;

    public class CreateObjectCalculation : Calculation
    {
        /// <summary>
        /// Settings for what to create and how; when null, Calculate only logs an error and
        /// Validate returns a single error finding.
        /// </summary>
        private readonly CreateObjectsCalculationConfig createObjectConfs;
        /// <summary>
        /// When true, references already in SetValueTo are kept and new ones appended; this also
        /// rules out single-select lookup targets, both here and in Validate.
        /// </summary>
        private readonly bool keepPreviousContent;
        /// <summary>
        /// When non-null, progress is reported to it and SetValueTo is not written; when null and
        /// CreateInBackground is set, Calculate queues a task instead of creating anything.
        /// </summary>
        private readonly ITaskProcessingJob backgroundJob;
        /// <summary>
        /// Upper bound on value combinations per run; both Calculate and ValidateCombinationCount
        /// throw above it, e.g. properties with 20, 10 and 6 values give 1200 and are rejected.
        /// </summary>
        private const int MaxCombinations = 1000;
        /// <summary>
        /// Label attached to every finding returned by Validate.
        /// </summary>
        private const string ValidationLabel = "Create Object";

        /// <summary>
        /// Only stores its arguments; backgroundJob decides later which Calculate path runs.
        /// </summary>
        public CreateObjectCalculation(
            CommonCalculationSettings calculationSettings,
            CreateObjectsCalculationConfig createObjectConfs,
            bool keepPreviousContent,
            ITaskProcessingJob backgroundJob)
            : base(calculationSettings)
        {
            this.createObjectConfs = createObjectConfs;
            this.keepPreviousContent = keepPreviousContent;
            this.backgroundJob = backgroundJob;
        }

        public override void Calculate(ObjVerEx obj)
        {
            // Nothing can be created without configuration, so the run ends after logging.
            if (this.createObjectConfs == null)
            {
                this.Logger.Error($"Create Object configuration is not set up.");
                return;
            }

            // Background mode with no job: the combination count is checked first so an oversized
            // request throws here, before any task is queued; then a task carrying the object's ID
            // and the configuration is launched and nothing is created now.
            if (this.createObjectConfs.CreateInBackground && this.backgroundJob == null)
            {
                this.ValidateCombinationCount(obj);
                this.TaskLauncher.LaunchTask(new CreateObjectTaskDirective(obj.ObjID, this.createObjectConfs), TaskLauncher.TaskType.CreateObject);
                return;
            }          

            Logger?.Info($"Starting Create Object calculations... ");
            List<ObjVerEx> sourceObjects = null;
            // Source objects are resolved once and reused for every combination; they stay null
            // when objects are created from scratch, which CreateObjects uses to choose between
            // copying and creating.
            if (this.createObjectConfs.CreateAsCopy)
            {
                sourceObjects = GetSourceObjects(obj);
                Logger?.Debug($"SourceObjects ({sourceObjects?.Count}) successfully resolved.");
            }
                
            // Created and pre-existing IDs are kept apart: both end up in SetValueTo, but only
            // created IDs are listed as created in the progress text.
            var createdObjectIds = new List<int>();
            var alreadyExistingObjectIds = new List<int>();

            if (this.createObjectConfs.SeparateObjectForEachValueCombination)
            {
                // With separate objects selected but no combinations configured, nothing is
                // created and, since both ID lists stay empty, SetValueTo is left unchanged.
                if (this.createObjectConfs.ValueCombinationsForSeparateObjects != null && this.createObjectConfs.ValueCombinationsForSeparateObjects.Count > 0)
                {
                    // valuesList and returnPropDefs are index-aligned: entry i holds the lookups
                    // read from the i-th source property and the definition of the property they
                    // are written to on the new object.
                    List<List<Lookup>> valuesList = new List<List<Lookup>>();
                    List<PropertyDef> returnPropDefs = new List<PropertyDef>();
                    var valueListsForError = new List<string>(); // track how many values in each list

                    foreach (var combination in this.createObjectConfs.ValueCombinationsForSeparateObjects) 
                    {
                        // Every lookup currently in the source property becomes one dimension of
                        // the cross product.
                        var values = obj.GetLookupsFromProperty(combination.PropertyValuesFrom).ToList();
                        valuesList.Add(values);
                        returnPropDefs.Add(this.PropertyDefCache.GetPropertyDef((int)combination.PropertyValueTo));

                        var propDef = this.PropertyDefCache.GetPropertyDef((int)combination.PropertyValuesFrom);
                        // Falls back to the alias when the property definition is not found in the
                        // cache.
                        valueListsForError.Add($"  - {propDef?.Name ?? combination.PropertyValuesFrom.Alias}: {values.Count} values");
                    }
                    Logger?.Debug($"ValueCombinationsForSeparateObjects successfully resolved. ");

                    // Cap at MaxCombinations+1 to detect an excess without enumerating every combination
                    var combinations = valuesList.CrossProduct().Take(MaxCombinations + 1).ToList();
                    // Taking one more than the limit is enough to know the limit is exceeded; the
                    // reported total then multiplies the list sizes, counting an empty list as 1,
                    // e.g. lists of 40, 30 and 0 values report 1200.
                    if (combinations.Count > MaxCombinations)
                    {
                        var totalObjects = valuesList.Count > 0 
                            ? valuesList.Aggregate(1, (acc, list) => acc * Math.Max(1, list.Count))
                            : 0;
                        var errorDetail = string.Join("\n", valueListsForError);
                        var dimensions = string.Join(" × ", valuesList.Select(v => v.Count.ToString()));
                        throw new Exception(
                            $"Too many objects to create ({totalObjects}). Maximum is {MaxCombinations}.\n\n" +
                            $"Combinations are formed from:\n{errorDetail}\n" +
                            $"  = {dimensions} = {totalObjects} combinations\n\n" +
                            "Reduce the number of values in these properties or remove excess values before saving.");
                    }
                    var combinationsCount = combinations.Count;
                    var processedCount = 0;
                    // Each combination is an ordered list of lookups, one per configured property,
                    // passed with returnPropDefs so value i goes to property i; duplicate
                    // detection and creation happen per combination.
                    foreach (var valueCombination in combinations)
                    {
                        // Update background job progress before processing each combination
                        if (backgroundJob != null)
                        {
                            // Progress is the share of combinations finished before this one in
                            // integer arithmetic, e.g. 3 of 8 done gives 100*3/8 = 37; the loop
                            // only runs on a non-empty list, so the divisor is never zero.
                            backgroundJob.Update(
                                progress: (int?)(100 * processedCount / combinationsCount),
                                statusText: $"Processing {processedCount}/{combinationsCount} combinations...");
                        }

                        Logger?.Debug($"Creating object...");

                        var result = CreateObjects(
                            obj,
                            createObjectConfs,
                            sourceObjects,
                            returnPropDefs,
                            valueCombination.ToList()
                        );

                        var createdIds = result.created;
                        var existingIds = result.existing;

                        createdObjectIds.AddRange(createdIds);
                        alreadyExistingObjectIds.AddRange(existingIds);

                        Logger?.Debug($"Object created successfully.");
                        processedCount++;
                    }
                    // Final progress update
                    if (backgroundJob != null)
                    {
                        int existingCount = alreadyExistingObjectIds.Count > 0 ? alreadyExistingObjectIds.Count : 0;
                        string alreadyExistingInfo = existingCount > 0 ? $" {existingCount} combination(s) already existed." : "";
                        
                        // Created IDs are listed in the final status; pre-existing ones are only
                        // counted, and only appear when AddExistingObjectsToResult put them into
                        // the result.
                        if (createdObjectIds.Count > 0)
                        {
                            backgroundJob.Update(
                                progress: 100,
                                statusText: $"Created {createdObjectIds.Count} object(s): {string.Join(", ", createdObjectIds)}.{alreadyExistingInfo}");
                        }
                        else
                        {
                            backgroundJob.Update(
                                progress: 100,
                                statusText: $"No objects created (all {combinationsCount} combinations were duplicates)");
                        }
                    }
                }
            }
            else
            {
                // Without combinations a single CreateObjects call handles everything; in copy
                // mode it may still create several objects, one per source object.
                Logger?.Debug($"Creating object...");

                var result = CreateObjects(
                    obj,
                    createObjectConfs,
                    sourceObjects);

                var createdIds = result.created;
                var existingIds = result.existing;

                createdObjectIds.AddRange(createdIds);
                alreadyExistingObjectIds.AddRange(existingIds);

                Logger?.Debug($"Object created successfully.");
                
                // Final progress update
                if (backgroundJob != null)
                {
                    if (createdObjectIds.Count > 0)
                    {
                        backgroundJob.Update(
                            progress: 100,
                            statusText: "Created object(s): " + string.Join(", ", createdObjectIds));
                    }
                    else
                    {
                        backgroundJob.Update(
                            progress: 100,
                            statusText: "No objects created (duplicate detected or no source objects)");
                    }
                }
            }

            // When running inside a background task, the result is not written to the SetValueTo property.
            var shouldWriteSetValueTo = this.backgroundJob == null && this.SetValueTo != null;

            if (shouldWriteSetValueTo)
            {
                // An empty result leaves the property untouched, so earlier content is not cleared
                // when nothing was created or found.
                if (createdObjectIds.Count > 0 || alreadyExistingObjectIds.Count > 0)
                {
                    // These checks repeat Validate's rules at run time; each failure logs and
                    // returns without writing, while objects already created remain in the vault.
                    var setValueToProperty = this.PropertyDefCache.GetPropertyDef((int)this.SetValueTo);
                    if (setValueToProperty.DataType != MFDataType.MFDatatypeMultiSelectLookup &&
                        setValueToProperty.DataType != MFDataType.MFDatatypeLookup)
                    {
                        this.Logger.Error($"Objects cannot be added to property {setValueToProperty.Name}. Property needs to be lookup type.");
                        return;
                    }

                    // Copies take the type of their source objects, so the value-list match is
                    // only enforced for objects created from the configured type.
                    if (!this.createObjectConfs.CreateAsCopy && setValueToProperty.ValueList != (int)this.createObjectConfs.ObjectType)
                    {
                        this.Logger.Error($"Objects cannot be added to property {setValueToProperty.Name}. Property lists different type of objects.");
                        return;
                    }

                    // A single-select target is rejected whenever several values are possible,
                    // even if this run produced only one.
                    if (setValueToProperty.DataType == MFDataType.MFDatatypeLookup && (this.keepPreviousContent || this.createObjectConfs.SeparateObjectForEachValueCombination))
                    {
                        this.Logger.Error($"Objects cannot be added to property {setValueToProperty.Name}. There might be more than 1 objects as an result and current property can only contain 1.");
                        return;
                    }

                    var newValue = new Lookups();

                    // Existing references are added first, so new IDs follow them in the list.
                    if (this.keepPreviousContent && obj.HasValue(this.SetValueTo))
                    {
                        newValue.AddRange(obj.GetLookups(this.SetValueTo));
                    }

                    foreach (var objectId in createdObjectIds.Concat(alreadyExistingObjectIds))
                    {
                        // An ID of -1 is skipped so it is never written as a reference.
                        if (objectId != -1)
                        {
                            var newLookup = new Lookup()
                            {
                                Item = objectId,
                                ObjectType = setValueToProperty.ValueList
                            };

                            // Pins the reference to the object's current latest version; if that
                            // lookup fails, a warning is logged and the reference is added without
                            // a version.
                            if (this.createObjectConfs.AddVersionSpecificReference)
                            {
                                try
                                {
                                    var objId = new MFilesAPI.ObjID();
                                    objId.SetIDs(setValueToProperty.ValueList, objectId);
                                    var newObjVer = obj.Vault.ObjectOperations.GetLatestObjVer(objId, false, false);
                                    newLookup.Version = newObjVer.Version;
                                }
                                catch (Exception ex)
                                {
                                    Logger.Warn($"Failed to pin version-specific reference for object {objectId}: {ex.Message}");
                                }
                            }

                            // Index -1 appends to the end of the Lookups collection.
                            newValue.Add(-1, newLookup);
                        }
                    }

                    // Validate single-select properties don't exceed 1 object
                    if (setValueToProperty.DataType == MFDataType.MFDatatypeLookup)
                    {
                        // Reached when keepPreviousContent and combinations are both off but copy
                        // mode still yielded several objects from several sources.
                        if (newValue.Count > 1)
                        {
                            Logger.Error($"More than 1 object is tried to save for property {setValueToProperty.Name}. Property is single select and values cannot be saved.");
                            return;
                        }
                    }

                    // Replaces the whole property value with the assembled list.
                    obj.SetProperty(this.SetValueTo, setValueToProperty.DataType, newValue);
                }
            }
            
            Logger?.Info($"Create Object calculations successfully done.");
        }

        /// <summary>
        /// Creates objects according to the given Create Object Calculation configuration.
        /// </summary>
        /// <param name="obj">Object given to AutomaticValueCalculation</param>
        /// <param name="createObjectConfs">Create Object Calculation configuration</param>
        /// <param name="sourceObjects">Source objects that will be used in case of Create as copy</param>
        /// <param name="props">Property Definitions that will be used in case of value combinations</param>
        /// <param name="value">Values that will be used in case of value combinations</param>
        /// <returns>
        /// Tuple with two elements:
        /// - First element: ID's of created objects
        /// - Second element: ID's of objects that existed already and weren't created
        /// </returns>
        private (List<int> created, List<int> existing) CreateObjects(
            ObjVerEx obj, 
            CreateObjectsCalculationConfig createObjectConfs, 
            List<ObjVerEx> sourceObjects, 
            List<PropertyDef> props = null,
            List<Lookup> value = null)
        {
            // An empty list means copy mode resolved no source objects, so nothing is created;
            // null means create from scratch and is let through.
            if (sourceObjects?.Count == 0)
            {
                return (new List<int>(), new List<int>());
            }

            if (createObjectConfs.CreateOnlyIfDoesNotExist)
            {
                // The duplicate search targets the type being created: the configured type for new
                // objects, or the type of the first source object for copies.
                int objectType = -1;
                if (sourceObjects == null)
                {
                    objectType = (int)createObjectConfs.ObjectType;
                }
                else
                {
                    objectType = sourceObjects[0].Type;
                }

                // With combinations, props and value restrict the search to the current
                // combination, so each combination is checked for its own duplicate.
                var existingObjId = FindExistingObjectId(obj, objectType, createObjectConfs.ConditionsForDuplicateDetection, props, value);
                if (existingObjId != -1)
                {
                    Logger?.Debug($"Create Object skipped: Duplicate detected (ID {existingObjId}). Triggered by object ({obj.Type}, {obj.ID}).");
                    
                    List<int> alreadyExistingIds;
                    // The duplicate's ID is reported only when AddExistingObjectsToResult is set;
                    // otherwise the combination counts as neither created nor existing.
                    if (!createObjectConfs.AddExistingObjectsToResult)
                    {
                        alreadyExistingIds = new List<int>();
                    }
                    else
                    {
                        alreadyExistingIds = new List<int>();
                        alreadyExistingIds.Add(existingObjId);
                    }
                    return (new List<int>(), alreadyExistingIds);
                }
            }

            var updatedValues = new MFPropertyValuesBuilder(obj.Vault);
            // Combination values are set first, pairing props[i] with value[i]; lists of different
            // length are rejected because the pairing would be meaningless.
            if (props != null && props.Count > 0 && value != null && value.Count > 0)
            {
                if (props.Count != value.Count)
                {
                    throw new Exception("Amount of properties and values does not match.");
                }
                for (int i = 0; i < value.Count; i++)
                {
                    updatedValues.Add(props[i].ID, props[i].DataType, value[i]);
                }
                Logger?.Debug($"Property values for new object successfully resolved. ");
            }

            // Values used as duplicate conditions are also written to the new object, so a later
            // search with the same conditions matches it.
            if (createObjectConfs.CreateOnlyIfDoesNotExist && createObjectConfs.ConditionsForDuplicateDetection != null && createObjectConfs.ConditionsForDuplicateDetection.Count > 0)
            {
                foreach (var conf in createObjectConfs.ConditionsForDuplicateDetection)
                {
                    var scond = new SearchFunctionality(this.PropertyDefCache).CreatePropertyCondition(conf, obj);
                    var prop = PropertyDefCache.GetPropertyDef(scond.Expression.DataPropertyValuePropertyDef);
                    updatedValues.Add(prop.ID, prop.DataType, scond.TypedValue.Value);
                }
                Logger?.Debug($"ConditionsForDuplicateDetection properties successfully resolved. ");
            }

            // OtherPropertyValues go through the same condition builder, resolved against the
            // triggering object, and their typed values are added to the new object.
            if (createObjectConfs.OtherPropertyValues != null && createObjectConfs.OtherPropertyValues.Count > 0)
            {
                foreach (var conf in createObjectConfs.OtherPropertyValues)
                {
                    var scond = new SearchFunctionality(this.PropertyDefCache).CreatePropertyCondition(conf, obj);
                    var prop = this.PropertyDefCache.GetPropertyDef(scond.Expression.DataPropertyValuePropertyDef);
                    updatedValues.Add(prop.ID, prop.DataType, scond.TypedValue.Value);
                }
                Logger?.Debug($"OtherPropertyValues successfully resolved. ");
            }

            // Create as copy
            if (sourceObjects != null)
            {
                // The file-name suffix is expanded against the triggering object once and applied
                // to every copy.
                List<int> newObjectIds = CreateObjectsAsCopy(
                    updatedValues.Values,
                    createObjectConfs.PropertiesToBeRemoved,
                    ExpandPlaceholderText(obj, createObjectConfs.AppendTextToFileNames),
                    sourceObjects);

                if (newObjectIds.Count > 0)
                {
                    Logger.Info($"Create Object: Created {newObjectIds.Count} object(s) as copy. IDs: {string.Join(", ", newObjectIds)}. Triggered by object ({obj.Type}, {obj.ID}).");
                }

                return (created: newObjectIds, existing: new List<int>());
            }
            else
            {
                // Creates the object from the collected property values and returns the new
                // object's ID.
                var newObjectId = obj.Vault.ObjectOperations.CreateNewObjectExQuick((int)createObjectConfs.ObjectType, updatedValues.Values);
                Logger.Info($"Create Object: Created new object (Type: {createObjectConfs.ObjectType.ID}, ID: {newObjectId}). Triggered by object ({obj.Type}, {obj.ID}).");
                return (created: new List<int>() { newObjectId }, existing: new List<int>());
            }
        }

        /// <summary>
        /// Get Object ver EX objects from placeholder.
        /// </summary>
        /// <param name="obj">Source object</param>
        /// <param name="value">Value given in configurations</param>
        /// <returns>Corresponfing source objects</returns>
        private List<ObjVerEx> GetObjVerExFromPlaceholder(ObjVerEx obj, string value)
        {
            // Expands the placeholder text and returns every object it resolves to; the list may
            // be empty.
            return obj.ExpandPlaceholders(value).GetExpandedValues<ObjVerEx>().ToList();
        }       

        /// <summary>
        /// Expand placeholders in text using object's placeholder expansion capability.
        /// </summary>
        /// <param name="obj">Source object providing context for placeholder resolution</param>
        /// <param name="text">Text containing placeholders to expand</param>
        /// <returns>Expanded text with placeholders replaced by actual values</returns>
        private string ExpandPlaceholderText(ObjVerEx obj, string text)
        {
            // Blank text yields null, which AppendTextToFileNames treats as nothing to append.
            if (string.IsNullOrWhiteSpace(text))
                return null;

            // Missing values are hidden rather than shown, and numbers are formatted without digit
            // grouping.
            var settings = new MFiles.VAF.Placeholders.PlaceholderTemplateSettings
            {
                HideMissingValues = true,
                UseNumericDigitGrouping = false,
                CommandProviders = MFiles.VAF.Placeholders.CommandProviders.GetDefaultProviders()
            };

            return obj.ExpandPlaceholders(text, settings).Text;
        }

        /// <summary>
        /// Get source objects.
        /// </summary>
        /// <param name="obj">Source object</param>
        /// <returns>List of source objects</returns>
        /// <exception cref="Exception"></exception>
        private List<ObjVerEx> GetSourceObjects(ObjVerEx obj)
        {
            // A missing setting is an error because copy mode has nothing to copy.
            if (this.createObjectConfs.SourceObject == null)
            {
                throw new Exception("Source object was not set in the Create object configurations.");
            }

            var sourceObjects = new List<ObjVerEx>();

            // A GUID names exactly one object, opened at its latest version (-1); any other value
            // is treated as placeholder text that may resolve to several objects.
            if (this.createObjectConfs.SourceObject.IsGUID())
            {
                try
                {
                    var objId = obj.Vault.ObjectOperations.GetObjIDByGUID(this.createObjectConfs.SourceObject);
                    var ove = new ObjVerEx(obj.Vault, objId.Type, objId.ID, -1);
                    sourceObjects.Add(ove);
                }
                catch (Exception)
                {
                    // Any lookup failure is replaced by an error naming the GUID; the original
                    // exception is not passed on.
                    throw new Exception("Source object was not found with GUID " + this.createObjectConfs.SourceObject + ".");
                }
            }
            else
            {
                sourceObjects.AddRange(GetObjVerExFromPlaceholder(obj, this.createObjectConfs.SourceObject));
            }
            
            return sourceObjects;
        }

        /// <summary>
        /// Create new objects as copy.
        /// </summary>
        /// <param name="updatedValues">Property values to update to the objects</param>
        /// <param name="fileNamePostFix">Text to be appended to new objects' file names</param>
        /// <param name="sourceObjects">List of source objects</param>
        /// <param name="propertiesToBeRemoved">List of properties that should be removed from object</param>
        /// <returns>List of object id's</returns>
        private List<int> CreateObjectsAsCopy(
            PropertyValues updatedValues, 
            List<MFIdentifier> propertiesToBeRemoved, 
            string fileNamePostFix,
            List<ObjVerEx> sourceObjects)
        {
            var newObjects = new List<int>();

            if (sourceObjects.Count == 0)
            {
                return newObjects;
            }

            sourceObjects.ForEach(sourceObject => {
                Logger?.Debug($"Creating object as copy... ");
                // The copy is left checked out so its properties and file names can change before
                // the single check-in at the end; single-file status follows the source.
                ObjVerEx newObject = sourceObject.CreateCopy(new MFiles.VAF.Extensions.ObjectCopyOptions()
                {
                    CheckInObject = false,
                    SetSingleFileDocumentIfAppropriate = sourceObject.Info.SingleFile
                });
                // Removes the built-in template flag so the copy is not marked as a template.
                newObject.RemoveProperty(MFBuiltInPropertyDef.MFBuiltInPropertyDefIsTemplate);
                
                if (propertiesToBeRemoved != null)
                {
                    foreach (var property in propertiesToBeRemoved)
                    {
                        newObject.RemoveProperty(property);
                    }
                }

                // Add values to new objects
                if (updatedValues != null)
                {
                    // Configured values are applied after removals, so a property both removed and
                    // configured ends up set to the configured value.
                    foreach (PropertyValue value in updatedValues)
                    {
                        newObject.SetProperty(value);
                    }
                }

                // Properties are saved, files renamed, then the object checked in, so all changes
                // are made while it is still checked out.
                newObject.SaveProperties();
                AppendTextToFileNames(newObject, fileNamePostFix);
                newObject.CheckIn("", -1);

                newObjects.Add(newObject.ID);
                Logger?.Debug($"Object successfully created as copy. ");
            });

            return newObjects;
        }

        /// <summary>
        /// Appends text to file names in object.
        /// </summary>
        /// <param name="obj">Object</param>
        /// <param name="text">Text to be appended</param>
        private void AppendTextToFileNames(ObjVerEx obj, string text)
        {
            // Nothing to append for blank text, and single-file documents are left unchanged.
            if (string.IsNullOrWhiteSpace(text))
                return;

            if (obj.Info.SingleFile)
                return;

            // Reloads the object after SaveProperties so Info.Files and Info.ObjVer describe the
            // current checked-out version before renaming.
            obj.Refresh();

            foreach (ObjectFile file in obj.Info.Files)
            {
                // Text is appended to the title and the extension kept, e.g. a title Offer with
                // suffix " - Copy" becomes "Offer - Copy".
                obj.Vault.ObjectFileOperations.RenameFile(obj.Info.ObjVer, file.FileVer, file.Title + text, file.Extension, false);
            }
        }

        /// <summary>
        /// Find existing object id.
        /// </summary>
        /// <param name="obj">Source object</param>
        /// <param name="objType">Object type used in new object creation</param>
        /// <param name="conditionsForDuplicateDetection">Conditions to be used in dublicate detection</param>
        /// <param name="props">PropertyDefs in case of value combinations</param>
        /// <param name="value">Values of the properties in case of value combinations</param>
        /// <returns>Found object's id. -1 if no objects found.</returns>
        private int FindExistingObjectId(
            ObjVerEx obj, 
            MFIdentifier objType, 
            List<PropertyCondition> conditionsForDuplicateDetection, 
            List<PropertyDef> props, 
            List<Lookup> value)
        {
            // The search covers only non-deleted objects of the given type, and every condition
            // added below narrows it further.
            MFSearchBuilder builder = new MFSearchBuilder(obj.Vault);
            builder = builder.ObjType(objType);
            builder = builder.Deleted(false);

            if (props != null && props.Count > 0 && value != null && value.Count > 0)
            {
                if (props.Count != value.Count)
                {
                    throw new Exception("Amount of properties and values does not match.");
                }
                // Each combination value becomes its own lookup condition on the matching
                // property, so a duplicate must carry the same value in every combined property.
                for (int i = 0; i < value.Count; i++)
                {
                    var lookups = new Lookups
                    {
                        {
                            -1,
                            value[i]
                        }
                    };
                    // A null condition is not added, which leaves the search broader.
                    SearchCondition cond = SearchFunctionality.CreateSearchConditionLU(props[i].ID, lookups);
                    if (cond != null)
                    {
                        builder.Conditions.Add(-1, cond);
                    }
                }
            }

            if (conditionsForDuplicateDetection != null && conditionsForDuplicateDetection.Count > 0)
            {
                foreach (var conf in conditionsForDuplicateDetection)
                {
                    // Duplicate conditions are resolved against the triggering object; null
                    // results are skipped.
                    var scond = new SearchFunctionality(this.PropertyDefCache).CreatePropertyCondition(conf, obj);
                    if (scond != null)
                    {
                        builder.Conditions.Add(-1, scond);
                    }
                }
            }

            // Relevancy ranking is disabled since only whether a match exists, and its ID, is
            // needed.
            var searchResults = builder.Find(MFSearchFlags.MFSearchFlagDisableRelevancyRanking, false, 1, 60);

            if (searchResults.Count > 0)
            {
                // M-Files search result collections are indexed from 1, so this is the first hit.
                return searchResults[1].ObjVer.ID;
            }

            return -1;
        }

        /// <summary>
        /// Validates that the number of value combinations doesn't exceed the maximum allowed.
        /// </summary>
        /// <param name="obj">Source object to evaluate</param>
        /// <exception cref="Exception">Thrown if combinations exceed MaxCombinations</exception>
        private void ValidateCombinationCount(ObjVerEx obj)
        {
            // Only applies when separate objects per combination are configured with at least one
            // property.
            if (!this.createObjectConfs.SeparateObjectForEachValueCombination ||
                this.createObjectConfs.ValueCombinationsForSeparateObjects == null ||
                this.createObjectConfs.ValueCombinationsForSeparateObjects.Count == 0)
            {
                return;
            }

            var valueListsForError = new List<string>();
            int totalCombinations = 1;

            foreach (var combination in this.createObjectConfs.ValueCombinationsForSeparateObjects)
            {
                var values = obj.GetLookupsFromProperty(combination.PropertyValuesFrom).ToList();
                // Empty properties count as 1 so they don't zero the product, e.g. 25, 0 and 50
                // values give 25 × 1 × 50 = 1250, over the limit.
                totalCombinations *= Math.Max(1, values.Count);
                var propDef = this.PropertyDefCache.GetPropertyDef((int)combination.PropertyValuesFrom);
                valueListsForError.Add($"  - {propDef?.Name ?? combination.PropertyValuesFrom.Alias}: {values.Count} values");
            }

            if (totalCombinations > MaxCombinations)
            {
                var errorDetail = string.Join("\n", valueListsForError);
                // Rereads each property to show raw counts, so an empty one shows 0 even though it
                // counted as 1 in the total.
                var dimensions = string.Join(" × ", this.createObjectConfs.ValueCombinationsForSeparateObjects.Select(conf => 
                {
                    var values = obj.GetLookupsFromProperty(conf.PropertyValuesFrom).ToList();
                    return values.Count.ToString();
                }));
                
                throw new Exception(
                    $"Too many objects to create ({totalCombinations}). Maximum is {MaxCombinations}.\n\n" +
                    $"Combinations are formed from:\n{errorDetail}\n" +
                    $"  = {dimensions} = {totalCombinations} combinations\n\n" +
                    "Reduce the number of values in these properties or remove excess values before saving.");
            }
        }

        /// <summary>
        /// Returns configuration problems as findings; a missing configuration and the first two
        /// rule failures end the checks early, while the rest accumulate.
        /// </summary>
        public override IEnumerable<ValidationFinding> Validate()
        {
            if (this.createObjectConfs == null)
            {
                yield return new ValidationFinding(ValidationFindingType.Error, ValidationLabel, $"Configurations are not set up.");
                yield break;
            }

            // Duplicate detection needs explicit conditions or value combinations to search by;
            // with neither, validation stops here.
            if (this.createObjectConfs.CreateOnlyIfDoesNotExist == true)
            {
                if (this.createObjectConfs.ConditionsForDuplicateDetection == null || this.createObjectConfs.ConditionsForDuplicateDetection.Count < 1)
                {
                    if (this.createObjectConfs.ValueCombinationsForSeparateObjects == null || this.createObjectConfs.ValueCombinationsForSeparateObjects.Count < 1)
                    {
                        yield return new ValidationFinding(ValidationFindingType.Error, ValidationLabel, $"Create Only If Does Not Exist is set to true, but Conditions For Duplicate Detection is not defined.");
                        yield break;
                    }
                }
            }
            if (this.createObjectConfs.SeparateObjectForEachValueCombination == true)
            {
                if (this.createObjectConfs.ValueCombinationsForSeparateObjects == null || this.createObjectConfs.ValueCombinationsForSeparateObjects.Count < 1)
                {
                    yield return new ValidationFinding(ValidationFindingType.Error, ValidationLabel, $"Separate Object For Each Value Combination is selected, but values for Value Combinations for Separate Objects are not defined.");
                    yield break;
                }
            }
            // Only a warning, since AddExistingObjectsToResult is read only inside the
            // duplicate-detection branch and is otherwise ignored.
            if (this.createObjectConfs.AddExistingObjectsToResult == true && this.createObjectConfs.CreateOnlyIfDoesNotExist != true)
            {
                yield return new ValidationFinding(ValidationFindingType.Warning, ValidationLabel, $"Add Existing Objects to Property has no effect because Create Only If Not Exist is disabled.");
            }

            // Check if the SetValueTo property is set
            if (this.SetValueTo != null)
            {
                // Mirrors the checks Calculate makes before writing; the first failing rule is
                // reported. Background mode is rejected because Calculate never writes SetValueTo
                // when running with a job.
                var propDef = this.PropertyDefCache.GetPropertyDef((int)this.SetValueTo);
                if (this.createObjectConfs.CreateInBackground == true)
                {
                    yield return new ValidationFinding(ValidationFindingType.Error, ValidationLabel, $"New objects cannot be added to lookup, when background operation is used. Please clear setValueTo or set CreateInBackground to 'No'");
                }
                else if (propDef == null)
                {
                    yield return new ValidationFinding(ValidationFindingType.Error, ValidationLabel, $"SetValueTo property is not found from vault.");
                }
                else if (propDef.DataType != MFDataType.MFDatatypeMultiSelectLookup && propDef.DataType != MFDataType.MFDatatypeLookup)
                {
                    yield return new ValidationFinding(ValidationFindingType.Error, ValidationLabel, $"SetValueTo property should be lookup type.");
                }
                else if (!this.createObjectConfs.CreateAsCopy && this.createObjectConfs.ObjectType != null && propDef.ValueList != (int)this.createObjectConfs.ObjectType)
                {
                    yield return new ValidationFinding(ValidationFindingType.Error, ValidationLabel, $"SetValueTo lists wrong type of objects.");
                }
                else if (propDef.DataType == MFDataType.MFDatatypeLookup && (this.createObjectConfs.SeparateObjectForEachValueCombination || this.keepPreviousContent))
                {
                    yield return new ValidationFinding(ValidationFindingType.Error, ValidationLabel, $"SetValueTo property is single select, but there might be more than 1 values to list.");
                }
            }

            // FindObjectClass gives the constant class ID, -1 when no class is set, or -2 when the
            // class comes from a non-constant value, in which case mandatory properties can't be
            // checked.
            int classId = this.FindObjectClass(this.createObjectConfs);
            if (classId == -2)
            {
                yield return new ValidationFinding(ValidationFindingType.Warning, ValidationLabel, $"Class is not set by constant value. This might cause troubles since different classes have different mandatory properties.");
            }
            else if (this.createObjectConfs.CreateAsCopy == false && classId == -1)
            {
                yield return new ValidationFinding(ValidationFindingType.Error, ValidationLabel, $"Class is not set. Please add Class to list of properties.");
            }
            else if (this.createObjectConfs.CreateAsCopy == false)
            {
                // Starts from the class's required properties and removes those the configuration
                // sets, then those an automatic calculation for that class could fill.
                var notDefinedProperties = NotDefinedProperties(
                    Vault.ClassOperations.GetObjectClass(classId).AssociatedPropertyDefs.Cast<AssociatedPropertyDef>().Where(x => x.Required).ToList(),
                    createObjectConfs);

                var propertyDefs = PropertiesWithoutCalculatedValues(Vault, classId, notDefinedProperties).Select(x => PropertyDefCache.GetPropertyDef(x.PropertyDef)).ToList();

                // Built-in properties other than Name or title, and properties with an automatic
                // value defined in the vault, are not reported.
                propertyDefs = propertyDefs.Where(x => x.Predefined == false || x.ID == (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefNameOrTitle)
                    .Where(x => x.AutomaticValueType == MFAutomaticValueType.MFAutomaticValueTypeNone).ToList();

                if (propertyDefs != null && propertyDefs.Count > 0)
                {
                    var names = propertyDefs.Where(x => x.Name != null).Select(x => x.Name).ToList();
                    yield return new ValidationFinding(ValidationFindingType.Error, ValidationLabel, $"All mandatory properties are not defined. At least the following properties are missing: " + names.Aggregate((i, j) => i + ", " + j));
                }
            }
        }

        /// <summary>
        /// Looks in duplicate conditions (only with duplicate detection on), then in
        /// OtherPropertyValues, for one that sets Class; the first result other than -1 wins, so -2
        /// also ends the search.
        /// </summary>
        private int FindObjectClass(CreateObjectsCalculationConfig createObjectConfs)
        {
            var id = -1;
            if (createObjectConfs.CreateOnlyIfDoesNotExist &&
                createObjectConfs.ConditionsForDuplicateDetection != null &&
                createObjectConfs.ConditionsForDuplicateDetection.Count > 0)
            {
                foreach (var cond in createObjectConfs.ConditionsForDuplicateDetection)
                {
                    id = GetObjectClassId(cond);
                    if (id != -1)
                    {
                        return id;
                    }
                }
            }

            if (createObjectConfs.OtherPropertyValues != null && createObjectConfs.OtherPropertyValues.Count > 0)
            {
                foreach (var cond in createObjectConfs.OtherPropertyValues)
                {
                    id = GetObjectClassId(cond);
                    if (id != -1)
                    {
                        return id;
                    }
                }
            }
            return id;
        }

        /// <summary>
        /// Returns -1 when the condition doesn't set Class or its constant is empty, -2 when Class
        /// is set from a non-constant value, otherwise the lookup item of the constant class.
        /// </summary>
        private int GetObjectClassId(PropertyCondition cond)
        {
            if (cond?.SetValueTo == null)
            {
                return -1;
            }
            if (cond.SetValueTo.ID == (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefClass)
            {
                if (cond.ValueType != PropertyValueType.Constant)
                {
                    return -2;
                }
                if (cond.StaticValue != null && cond.StaticValue.TypedValue != null && cond.StaticValue.TypedValue.Value != null)
                {
                    return cond.StaticValue.TypedValue.ToApiObject(this.Vault).GetValueAsLookup().Item;
                }
            }
            return -1;
        }

        /// <summary>
        /// Removes required properties that the configuration sets through value combinations,
        /// duplicate conditions or other values; each list only counts when its feature is active,
        /// as in CreateObjects.
        /// </summary>
        private static List<AssociatedPropertyDef> NotDefinedProperties(
            List<AssociatedPropertyDef> requiredProperties, 
            CreateObjectsCalculationConfig createObjectConfs)
        {
            if (createObjectConfs.SeparateObjectForEachValueCombination &&
                createObjectConfs.ValueCombinationsForSeparateObjects != null &&
                createObjectConfs.ValueCombinationsForSeparateObjects.Count > 0)
            {
                var definedProperties = createObjectConfs.ValueCombinationsForSeparateObjects.Select(x => x.PropertyValueTo.ID).ToList();
                requiredProperties = requiredProperties.Where(x => definedProperties.All(y => y != x.PropertyDef)).ToList();
            }

            if (createObjectConfs.CreateOnlyIfDoesNotExist &&
                createObjectConfs.ConditionsForDuplicateDetection != null &&
                createObjectConfs.ConditionsForDuplicateDetection.Count > 0)
            {
                var definedProperties = PropertyDefinedAndNotEmpty(createObjectConfs.ConditionsForDuplicateDetection);
                requiredProperties = requiredProperties.Where(x => definedProperties.All(y => y != x.PropertyDef)).ToList();
            }

            if (createObjectConfs.OtherPropertyValues != null && createObjectConfs.OtherPropertyValues.Count > 0)
            {
                var definedProperties = PropertyDefinedAndNotEmpty(createObjectConfs.OtherPropertyValues);
                requiredProperties = requiredProperties.Where(x => definedProperties.All(y => y != x.PropertyDef)).ToList();
            }

            return requiredProperties;
        }

        /// <summary>
        /// A constant counts only as an intrinsic value with display text or a value, and a dynamic
        /// one only with non-empty text; other value types always count. Returns the target
        /// property IDs.
        /// </summary>
        private static List<int> PropertyDefinedAndNotEmpty(List<PropertyCondition> conditions)
        {
            conditions = conditions.Where(
                x => x.ValueType != PropertyValueType.Constant ||
                (x.StaticValue != null && x.StaticValue.Mode == TypedValueSettingMode.IntrinsicValue && x.StaticValue.TypedValue != null &&
                (x.StaticValue.TypedValue.DisplayValue != "" || x.StaticValue.TypedValue.Value != null))).ToList();
            conditions = conditions.Where(x => x.ValueType != PropertyValueType.Dynamic || (x.Value != null && x.Value != "")).ToList();
            return conditions.Select(x => x.SetValueTo.ID).ToList();
        }

        /// <summary>
        /// Drops not-defined properties that a configured automatic calculation could fill for this
        /// class, including ones nested under grouping levels; empty input returns an empty list
        /// without reading configuration.
        /// </summary>
        private List<AssociatedPropertyDef> PropertiesWithoutCalculatedValues(Vault vault, int classID, List<AssociatedPropertyDef> notDefinedProperties)
        {
            if (notDefinedProperties != null && notDefinedProperties.Count > 0)
            {
                var automaticValueConf = new List<ClassWithCalculatedProperties>();
                if (this.Configuration.Classes != null)
                {
                    // Only configured classes whose possible classes include classID contribute
                    // properties.
                    automaticValueConf = this.Configuration.Classes.Where(x => SearchFunctionality.FindPossibleClasses(vault, x).Select(y => y.ID).Contains(classID)).ToList();
                }

                var possibleProperties = automaticValueConf.Where(y => y.Properties != null).SelectMany(x => x.Properties).ToList();

                possibleProperties = possibleProperties.Where(x => CalculationPossibleForClass(vault, classID, x)).ToList();
                possibleProperties.AddRange(AddPropertiesInSubGroup(vault, classID, possibleProperties));

                return notDefinedProperties.Where(x => !possibleProperties.Where(z => z.SetValueTo != null).Any(
                    y => y.SetValueTo.ID == x.PropertyDef)).ToList();
            }
            else
            {
                return new List<AssociatedPropertyDef>();
            }
        }

        /// <summary>
        /// A property stays usable unless one of its basic conditions excludes this class; other
        /// condition types are not checked and never rule it out.
        /// </summary>
        private static bool CalculationPossibleForClass(Vault vault, int classID, AutomaticValueProperty calculatedProperty)
        {
            var possible = true;
            if (calculatedProperty.Condition != null && calculatedProperty.Condition.Count > 0)
            {
                foreach (var condition in calculatedProperty.Condition)
                {
                    if (condition.ConditionType == ConditionTypeEnum.BasicConditions)
                    {
                        if (!SearchFunctionality.FindPossibleClassesConditionJA(vault, condition.BasicConditions).Select(x => x.ID).Contains(classID))
                        {
                            possible = false;
                            break;
                        }
                    }
                }
            }
            return possible;
        }

        /// <summary>
        /// When a level holds any grouping-level entry, the child properties of every entry at that
        /// level are collected, filtered by class and recursed into; recursion ends at a level
        /// without grouping entries.
        /// </summary>
        private List<AutomaticValueProperty> AddPropertiesInSubGroup(Vault vault, int classID, List<AutomaticValueProperty> possibleProperties)
        {
            if (possibleProperties == null)
            {
                return new List<AutomaticValueProperty>();
            }

            var groupingLevels = possibleProperties.Where(x => x.DataType != null && x.DataType == CalculationMode.GroupingLevel).ToList();

            if (groupingLevels == null || groupingLevels.Count < 1)
            {
                return new List<AutomaticValueProperty>();
            }

            var subProps = possibleProperties.Where(x => x.Properties != null).SelectMany(x => x.Properties).ToList();
            subProps = subProps.Where(x => CalculationPossibleForClass(vault, classID, x)).ToList();
            subProps.AddRange(AddPropertiesInSubGroup(vault, classID, subProps));
            return subProps;
        }
    }
}
