/*
 * Fills a lookup property on an object with the results of a configurable search, covering either
 * real objects or the items of a plain valuelist. Calculate clears the target unless previous
 * content is kept, then picks a path from the property definition. Valuelist properties go through
 * SearchValuelistItems, which expands and splits the search text, resolves each value with
 * FindValuelistItem and may call CreateValuelistItem. Object properties run one FindObjects search
 * per condition combination from GetListSearchCombinations, or a single search when nothing is
 * split. Both paths merge their results into the property's existing lookups without duplicates,
 * and DryRun only raises SideEffectsPending where an item would otherwise be created.
 */
using System;
using MFiles.VAF;
using MFiles.VAF.AppTasks;
using MFiles.VAF.Common;
using MFiles.VAF.Configuration.AdminConfigurations;
using MFiles.VAF.Extensions;
using MFiles.VAF.MultiserverMode;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;
using MFilesAPI;
using MFiles.VAF.Configuration;
using ConsultingPropertyCalculator.Common;

namespace ConsultingPropertyCalculator
{
    /// <summary>
    /// OptIn means only members marked with JsonProperty, here the search configuration, are
    /// serialized.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class SearchObjectCalculation : Calculation, ISideEffectAwareCalculation
    {
        [JsonProperty(PropertyName = "SearchObjects")]

        private readonly SearchObjectsCalculationConfig searchObjects;

        /// <summary>
        /// A null configuration is replaced by a default instance, so the rest of the class reads
        /// searchObjects without null checks.
        /// </summary>
        public SearchObjectCalculation(CommonCalculationSettings calculationSettings, SearchObjectsCalculationConfig searchObjects) : base(calculationSettings)
        {
            if (searchObjects == null)
                searchObjects = new SearchObjectsCalculationConfig();

            this.searchObjects = searchObjects;
        }

        /// <summary>Dry-run mode: don't write anything, but flag
        /// <see cref="SideEffectsPending"/> when side effects would occur.</summary>
        public bool DryRun { get; set; }

        /// <summary>Set during dry-run when "Create Missing Valuelist Items"
        /// would have created a valuelist item.</summary>
        public bool SideEffectsPending { get; private set; }

        /// <summary>
        /// Findings are yielded lazily; each yield break stops validation because the later checks
        /// need a lookup property definition.
        /// </summary>
        public override IEnumerable<ValidationFinding> Validate()
        {
            if (CalculatedProperty.SetValueTo == null)
            {
                yield return new ValidationFinding(ValidationFindingType.Error, "Property for Value", "Property for Value cannot be empty.");
                yield break;
            }

            PropertyDef propertyDef = PropertyDefCache.GetPropertyDef((int)CalculatedProperty.SetValueTo);

            if (propertyDef.DataType != MFDataType.MFDatatypeLookup && propertyDef.DataType != MFDataType.MFDatatypeMultiSelectLookup)
            {
                yield return new ValidationFinding(ValidationFindingType.Error, "Property for Value", "Property for Value should be lookup or multiselect lookup.");
                yield break;
            }

            // RealObjectType separates object types, which Calculate searches as objects, from
            // plain valuelists, which need 'Search Valuelist Items'.
            ObjType valueListObjType = Vault.ObjectTypeOperations.GetObjectType(propertyDef.ValueList);

            if (!valueListObjType.RealObjectType && !searchObjects.SearchValuelistItems)
                yield return new ValidationFinding(ValidationFindingType.Error, "Property for Value", "Property for Value points to a valuelist. Enable 'Search Valuelist Items' option to search valuelist items.");

            if (valueListObjType.RealObjectType && searchObjects.SearchValuelistItems)
                yield return new ValidationFinding(ValidationFindingType.Warn, "Search Valuelist Items", "Property for Value points to objects, not a valuelist. 'Search Valuelist Items' option will be ignored.");

            // These two errors use the same rules as createMissing in SearchValuelistItems, so
            // runtime creation is skipped under the same conditions even if the findings are
            // ignored.
            if (!valueListObjType.RealObjectType && searchObjects.SearchValuelistItems && searchObjects.CreateMissingValuelistItems)
            {
                if (searchObjects.SearchValuelistItemsBy != "Name")
                    yield return new ValidationFinding(ValidationFindingType.Error, "Create Missing Valuelist Items", "Creating missing valuelist items is only supported when searching by Name: an item created from an Internal ID or External ID search could never be found again by that key, so every run would create a new duplicate.");

                if (valueListObjType.HasOwnerType)
                    yield return new ValidationFinding(ValidationFindingType.Error, "Create Missing Valuelist Items", "Creating missing valuelist items is not supported for valuelists with an owner hierarchy - the owner of a new item cannot be inferred.");
            }
        }

        public override void Calculate(ObjVerEx obj)
        {
            if (obj == null || SetValueTo == null)
            {
                Logger.Error($"Search results can only be set to Lookup type property.");
                return;
            }

            // SetValueTo was checked for null above, so the int cast cannot fail on a missing
            // property.
            PropertyDef PropertyDef = PropertyDefCache.GetPropertyDef((int)SetValueTo);

            if (PropertyDef.DataType != MFDataType.MFDatatypeLookup && PropertyDef.DataType != MFDataType.MFDatatypeMultiSelectLookup)
            {
                Logger.Error($"Search results can only be set to Lookup type property.");
                return;
            }

            // Clearing first means the merge in AddLookups or AddValuelistLookups starts from an
            // empty list, and a search with no results leaves the property empty.
            if (!searchObjects.KeepPreviousContent)
                obj.SetProperty(SetValueTo, PropertyDef.DataType, null);

            ObjType valueListObjType = obj.Vault.ObjectTypeOperations.GetObjectType(PropertyDef.ValueList);

            // A plain valuelist with 'Search Valuelist Items' off matches neither branch, so only
            // the clear above takes effect; Validate reports that setup as an error.
            if (!valueListObjType.RealObjectType && searchObjects.SearchValuelistItems)
            {
                // HasOwnerType is passed so creation of missing items can be turned off for
                // valuelists with an owner hierarchy.
                var valuelistItems = SearchValuelistItems(obj, PropertyDef.ValueList, valueListObjType.HasOwnerType);
                if (valuelistItems.Count > 0)
                {
                    AddValuelistLookups(obj, SetValueTo, valuelistItems, PropertyDef.DataType);
                }

                return;
            }

            if (valueListObjType.RealObjectType)
            {
                var searchFunctionality = new SearchFunctionality(PropertyDefCache);
                var searchResults = new List<ObjectVersion>();
                // Null means no property condition is split; otherwise each element is one set of
                // conditions that are combined into a single search.
                var allValueCombinations = GetListSearchCombinations(searchFunctionality, obj);

                if (allValueCombinations != null)
                {
                    foreach (var allConditions in allValueCombinations)
                    {
                        var searchConditions = new SearchConditions();
                        foreach (var condition in allConditions)
                            searchConditions.Add(-1, condition);

                        // Results from all combinations are concatenated; an object found by
                        // several searches is added only once later, because AddLookups skips IDs
                        // it already holds.
                        searchResults.AddRange(FindObjects(searchConditions, searchFunctionality, obj, PropertyDef.ValueList));
                    }
                }
                else
                {
                    // With no split conditions one search still runs, and FindObjects adds the
                    // object type, deleted filter, unsplit conditions and additional conditions.
                    var searchConditions = new SearchConditions();
                    searchResults.AddRange(FindObjects(searchConditions, searchFunctionality, obj, PropertyDef.ValueList));
                }

                if (searchResults.Count > 0)
                {
                    AddLookups(obj, SetValueTo, searchResults, searchObjects.AddVersionSpecificReference);
                }
                return;
            }
        }

        /// <summary>
        /// Searches the configured valuelist for valuelist items matching the configured search strings.
        /// Optionally creates missing items (by Name) in the valuelist.
        /// </summary>
        private List<ValueListItem> SearchValuelistItems(ObjVerEx obj, int valueListId, bool valueListHasOwner)
        {
            // Every early return below hands back this empty list, and Calculate then adds no
            // lookups.
            List<ValueListItem> result = new List<ValueListItem>();

            if (string.IsNullOrWhiteSpace(searchObjects.ValuelistSearchValue))
                return result;

            // HideMissingValues lets unresolved placeholders expand to nothing, so a template
            // whose placeholders are all empty ends at the blank-text check. Digit grouping is off
            // so a number such as 12345 is not expanded with separators before being used as an
            // ID.
            var placeholderSettings = new MFiles.VAF.Placeholders.PlaceholderTemplateSettings()
            {
                HideMissingValues = true,
                UseNumericDigitGrouping = false
            };
            string searchValueText = obj.ExpandPlaceholders(searchObjects.ValuelistSearchValue, placeholderSettings).Text;

            if (string.IsNullOrWhiteSpace(searchValueText))
                return result;

            List<string> searchValues;
            // With delimiter ";" the text "Red; Blue;;" gives ["Red", "Blue"]: empty parts are
            // dropped and each value is trimmed. With no delimiter the whole trimmed text is one
            // value.
            if (!string.IsNullOrEmpty(searchObjects.ValueDelimiter))
                searchValues = searchValueText.Split(new string[] { searchObjects.ValueDelimiter }, StringSplitOptions.RemoveEmptyEntries)
                                              .Select(v => v.Trim())
                                              .Where(v => !string.IsNullOrEmpty(v))
                                              .ToList();
            else
                searchValues = new List<string> { searchValueText.Trim() };

            if (searchValues.Count == 0)
                return result;

            // A single-select lookup can hold one item, so the loop stops after the first item is
            // added.
            bool valueCanHaveOnlyOne = PropertyDefCache.GetPropertyDef((int)SetValueTo).DataType == MFDataType.MFDatatypeLookup;
            // Creation needs the option on, a search by exactly "Name", and no owner hierarchy,
            // matching the errors Validate reports.
            bool createMissing = searchObjects.CreateMissingValuelistItems
                                 && searchObjects.SearchValuelistItemsBy == "Name"
                                 && !valueListHasOwner;

            // Tracks item IDs already added, so two search values that resolve to the same item
            // add it once.
            var addedItems = new HashSet<int>();

            foreach (string searchValue in searchValues)
            {
                // A MaxNumberOfResults of zero or less means no cap; with 2 and values "a;b;c"
                // that all resolve, only the items for a and b are returned.
                if (searchObjects.MaxNumberOfResults > 0 && result.Count >= searchObjects.MaxNumberOfResults)
                    break;

                ValueListItem valueListItem = FindValuelistItem(obj.Vault, valueListId, searchValue);

                // Deleted items count as missing, so with createMissing a new item of that name is
                // created.
                if (valueListItem != null && valueListItem.Deleted)
                    valueListItem = null;

                if (valueListItem == null && createMissing)
                {
                    if (DryRun)
                    {
                        // the item doesn't exist yet: creating it is a side effect the dry-run must not perform
                        SideEffectsPending = true;
                        // Stopping here leaves SideEffectsPending set and skips the remaining
                        // values during a dry run.
                        break;
                    }

                    valueListItem = CreateValuelistItem(obj.Vault, valueListId, searchValue);
                }

                // A null item, whether not found, not created or lost after a failed create, is
                // skipped without error.
                if (valueListItem != null && addedItems.Add(valueListItem.ID))
                {
                    result.Add(valueListItem);

                    if (valueCanHaveOnlyOne)
                        break; // lookup values take only one valuelist item
                }
            }

            return result;
        }

        /// <summary>
        /// Finds a valuelist item by External ID, Internal ID or Name (exact, case-insensitive match).
        /// </summary>
        private ValueListItem FindValuelistItem(Vault vault, int valueListId, string searchValue)
        {
            try
            {
                // Any setting other than the two IDs falls through to the name search, not only
                // "Name".
                switch (searchObjects.SearchValuelistItemsBy)
                {
                    case "External ID":
                        return vault.ValueListItemOperations.GetValueListItemByDisplayID(valueListId, searchValue);

                    case "Internal ID":
                        // A value that is not an integer returns null without calling the vault.
                        return int.TryParse(searchValue, out int itemId)
                            ? vault.ValueListItemOperations.GetValueListItemByID(valueListId, itemId)
                            : null;
                }

                // Name: exact match on the item name
                SearchConditions conditions = new SearchConditions();
                SearchCondition condition = new SearchCondition();
                condition.ConditionType = MFConditionType.MFConditionTypeEqual;
                // Compares the item's Name field with an equal condition against the search text.
                condition.Expression.SetValueListItemExpression(MFValueListItemPropertyDef.MFValueListItemPropertyDefName, MFParentChildBehavior.MFParentChildBehaviorNone);
                condition.TypedValue.SetValue(MFDataType.MFDatatypeText, searchValue);
                conditions.Add(-1, condition);

                ValueListItemSearchResults searchResults = vault.ValueListItemOperations.SearchForValueListItemsEx(valueListId, conditions);

                if (searchResults.Count > 1)
                    Logger.Warn($"Search Objects: valuelist {valueListId} name '{searchValue}' matched {searchResults.Count} items; using the first.");

                // M-Files API collections are indexed from 1, so index 1 is the first match.
                return searchResults.Count > 0 ? searchResults[1] : null;
            }
            catch (Exception ex)
            {
                // Any failure, such as an ID with no item, is logged at debug level and treated as
                // not found.
                Logger.Debug($"Search Objects: valuelist item lookup '{searchValue}' in valuelist {valueListId} found nothing: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Creates a missing valuelist item by Name.
        /// </summary>
        private ValueListItem CreateValuelistItem(Vault vault, int valueListId, string name)
        {
            try
            {
                // Only the name is set; the new item has no owner, which is why creation is
                // disabled for owned valuelists.
                ValueListItem newItem = new ValueListItem();
                newItem.Name = name;

                ValueListItem createdItem = vault.ValueListItemOperations.AddValueListItem(valueListId, newItem);

                Logger.Info($"Search Objects: created missing valuelist item '{name}' (ID {createdItem.ID}) to valuelist {valueListId}.");

                return createdItem;
            }
            catch (Exception ex)
            {
                // two trigger points running SearchValuelistItems concurrently can both miss the item and race on the create:
                // whichever loses fails on the duplicate-name error - re-find the item the winner created instead of losing the match
                Logger.Warn($"Search Objects: failed to create valuelist item '{name}' to valuelist {valueListId}: {ex.Message}. Re-checking whether it already exists.");

                // Returns null if the re-find also fails, and the caller then skips the value.
                return FindValuelistItem(vault, valueListId, name);
            }
        }

        /// <summary>
        /// Adds lookups to objects' property
        /// </summary>
        /// <param name="obj">Valuelist item target</param>
        /// <param name="setValueTo">Property where lookups are set.</param>
        /// <param name="items">Valuelist items to be linked</param>
        private void AddValuelistLookups(ObjVerEx obj, MFIdentifier setValueTo, List<ValueListItem> items, MFDataType dataType)
        {
            Lookups lookups;
            PropertyValue curPropertyValue;

            // Existing lookups are kept as the starting point; a missing, null or uninitialized
            // value starts an empty list.
            if (obj.HasProperty(setValueTo))
            {
                curPropertyValue = obj.GetProperty(setValueTo);
                if (curPropertyValue?.Value != null && !curPropertyValue.Value.IsNULL() && !curPropertyValue.Value.IsUninitialized())
                    lookups = curPropertyValue.Value.GetValueAsLookups();
                else
                    lookups = new Lookups();
            }
            else
            {
                lookups = new Lookups();
            }

            foreach (var valuelistItem in items)
            {
                // GetLookupIndexByItem returns -1 when the ID is absent, so an item already
                // present is not added again.
                if (lookups.GetLookupIndexByItem(valuelistItem.ID) == -1)
                {
                    Lookup lookup = new Lookup();
                    lookup.Item = valuelistItem.ID;
                    // Index -1 appends the lookup at the end of the collection.
                    lookups.Add(-1, lookup);
                }
            }

            // Add lookups to object
            PropertyValue newPropertyValue = new PropertyValue();
            newPropertyValue.PropertyDef = setValueTo.ID;
            // The caller's data type is used, so the same list is written to single and
            // multi-select lookups.
            newPropertyValue.Value.SetValue(dataType, lookups);
            obj.SetProperty(newPropertyValue);
        }

        /// <summary>
        /// Finds objects based on given search conditions
        /// </summary>
        /// <param name="obj">Object where property is set</param>
        /// <param name="valueList">valuelist or classes where to search objects from</param>
        List<ObjectVersion> FindObjects(SearchConditions conditions, SearchFunctionality searchFunctionality, ObjVerEx obj, MFIdentifier valueList)
        {
            // The given conditions come from one split combination, or are empty; the builder adds
            // the shared filters below.
            var searchBuilder = new MFSearchBuilder(obj.Vault, conditions);

            searchBuilder.ObjType(valueList);

            // Deleted objects are excluded unless the configuration includes them.
            if (!searchObjects.IncludeDeletedObjects)
                searchBuilder.Deleted(false);


            // Only unsplit property conditions are added here; split ones arrive through the
            // combinations from GetListSearchCombinations. A condition that cannot be built
            // returns null and is skipped.
            searchObjects.PropertyConditions?.FindAll(propertyCondition => !propertyCondition.ShouldBeSplitIntoMultipleValues())
                .ForEach(propertyCondition =>
                {
                    var condition = searchFunctionality.CreatePropertyCondition(propertyCondition, obj);
                    if (condition != null)
                        searchBuilder.Conditions.Add(-1, condition);
                });

            // Additional conditions.
            if (searchObjects.AdditionalConditions != null)
            {
                foreach (SearchCondition additionalCondition in searchObjects.AdditionalConditions.ToApiObject(obj.Vault))
                    searchBuilder.Conditions.Add(-1, additionalCondition);
            }


            // Relevancy ranking is off; MaxNumberOfResults is passed to each search separately, so
            // several combinations can return more objects than that number together.
            return searchBuilder.Find(MFSearchFlags.MFSearchFlagDisableRelevancyRanking, false, searchObjects.MaxNumberOfResults, 60).Cast<ObjectVersion>().ToList();
        }

        /// <summary>
        /// Gets combinations of property conditions when using SplitIntoMultipleValues.
        /// If no properties have SplitIntoMultipleValues enabled, returns null.
        /// </summary>
        /// <param name="searchFunctionality">Search functionality instance</param>
        /// <param name="obj">Target object</param>
        /// <returns>Combinations of search conditions or null if no splitting needed</returns>
        private IEnumerable<IEnumerable<SearchCondition>> GetListSearchCombinations(SearchFunctionality searchFunctionality, ObjVerEx obj)
        {
            var conditions = new List<List<SearchCondition>>();

            searchObjects.PropertyConditions?.FindAll(propertyCondition => propertyCondition.ShouldBeSplitIntoMultipleValues())
            .ForEach(pc =>
            {
                // Each split property condition gives a list of alternative conditions, one for
                // each delimited value of the property.
                conditions.Add(searchFunctionality.CreatePropertyConditionsForList(
                                pc.SetValueTo,
                                pc.Value,
                                pc.Delimiter,
                                obj));
            });

            // Null tells Calculate to run one search without split conditions.
            if (conditions.Count == 0)
                return null;
            return conditions.CrossProduct();
        }

        /// <summary>
        /// Adds lookups to objects' properties
        /// </summary>
        /// <param name="obj">Valuelist item target</param>
        /// <param name="setValueTo">Property where lookups are set.</param>
        /// <param name="versions">Objects to be linked</param>
        /// <param name="versionSpecific">Are reference version specific?</param>
        private static void AddLookups(ObjVerEx obj, MFIdentifier setValueTo, List<ObjectVersion> versions, bool versionSpecific = false)
        {
            Lookups lookups;
            PropertyValue curPropertyValue;

            // Starts from the property's current lookups when it has a usable value, otherwise
            // from an empty list.
            if (obj.HasProperty(setValueTo))
            {
                curPropertyValue = obj.GetProperty(setValueTo);
                if (curPropertyValue?.Value != null && !curPropertyValue.Value.IsNULL() && !curPropertyValue.Value.IsUninitialized())
                    lookups = curPropertyValue.Value.GetValueAsLookups();
                else
                    lookups = new Lookups();
            }
            else
            {
                lookups = new Lookups();
            }

            foreach (var ver in versions)
            {
                // Duplicates are judged by object ID alone, so a second version of an object
                // already linked is not added.
                if (lookups.GetLookupIndexByItem(ver.ObjVer.ID) == -1)
                {
                    Lookup lookup = new Lookup();
                    lookup.Item = ver.ObjVer.ID;
                    lookup.ObjectType = ver.ObjVer.Type;
                    if (versionSpecific)
                    {
                        // Without versionSpecific no version is set, so the reference is not tied
                        // to the version found.
                        lookup.Version = ver.ObjVer.Version;
                    }
                    lookups.Add(-1, lookup);
                }
            }

            // Add lookups to object
            var propertyDef = obj.Vault.PropertyDefOperations.GetPropertyDef(setValueTo.ID);
            PropertyValue newPropertyValue = new PropertyValue();
            newPropertyValue.PropertyDef = setValueTo.ID;
            newPropertyValue.Value.SetValue(propertyDef.DataType, lookups);
            obj.SetProperty(newPropertyValue);
        }
    }
}
