/*
 * Evaluates and describes configured conditions against M-Files object versions. The static
 * CheckConditions walks a condition list in order and requires every entry to pass, sending each
 * one by its type to search-condition matching, change detection against the previous version,
 * expression evaluation, property-path comparison, regular-expression matching or file-change
 * checks. Evaluation failures return false and raise an errors flag the caller can tell apart from
 * a plain mismatch. The instance side uses a shared PropertyDefCache to build readable names for
 * conditions in SetConditionNames. ValidateConditions produces configuration findings whose
 * references are built from those names.
 */
using MFiles.VAF.Common;
using MFiles.VAF.Configuration;
using MFiles.VAF.Configuration.Logging;
using MFilesAPI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace ConsultingPropertyCalculator
{
    /// <summary>
    /// Container class for condition functionality
    /// </summary>
    public class ConditionFunctionality
    {
        /// <summary>
        /// Property definition cache used only by the instance methods that build display names, to
        /// turn property IDs into property names; the static evaluation methods do not touch it.
        /// </summary>
        private readonly PropertyDefCache propertyDefCache;

        public ConditionFunctionality(PropertyDefCache propertyDefCache)
        {
            this.propertyDefCache = propertyDefCache;
        }

        /// <summary>
        /// Overwrites each condition's Name with a short summary made of a type prefix plus
        /// type-specific detail, for example "RegExp: {Value} NOT LIKE {RegExp}"; entries whose
        /// ConditionType is null keep their existing Name, and a null or empty list does nothing.
        /// </summary>
        public void SetConditionNames(Vault vault, List<ConditionsConfig> conditions)
        {
            if (conditions != null && conditions.Count > 0)
            {
                foreach (ConditionsConfig config in conditions)
                {
                    string txt;
                    if (config.ConditionType != null)
                    {
                        txt = "";
                        switch (config.ConditionType)
                        {
                            case ConditionTypeEnum.BasicConditions:
                                txt += "Basic: ";
                                txt += BasicConditionContent(vault, config);
                                break;
                            case ConditionTypeEnum.ChangedPropertyValues:
                                // Any ValueChanged text other than exactly "Propertyvalue Not
                                // Changed" is labelled as changed, including null.
                                if (config.ValueChanged == "Propertyvalue Not Changed")
                                {
                                    txt += "Not Changed PropValue: ";
                                }
                                else
                                {
                                    txt += "Changed PropValue: ";
                                }
                                txt += GetPropertyList(config.PropertyValues);
                                break;
                            case ConditionTypeEnum.PreviousObjectVersion:
                                txt += "Previous Version: ";
                                txt += BasicConditionContent(vault, config);
                                break;
                            case ConditionTypeEnum.ComparingToMainObject:
                                txt += "Comparing to Main: ";
                                // Detail is added only when all three parts are set; the
                                // related-object part is written first, then the comparison
                                // option, then the main-object part, with no separators.
                                if (config.FromMainObject != null && config.FromRelatedObject != null && config.ComparingOptions != null)
                                {
                                    txt += config.FromRelatedObject + config.ComparingOptions + config.FromMainObject;
                                }
                                break;
                            case ConditionTypeEnum.AdvancedConditions:
                                txt += "Advanced: ";
                                if (config.AdvancedConditions != null)
                                {
                                    txt += config.AdvancedConditions;
                                }
                                break;
                            case ConditionTypeEnum.MatchWithRegExp:
                                txt += "RegExp: ";
                                // Both Value and RegExp must be non-null, otherwise the name is
                                // just the "RegExp: " prefix.
                                if (config.Value != null && config.RegExp != null)
                                {
                                    txt += config.Value;
                                    if (config.MatchRegExp == "Do not Match with RegExp")
                                    {
                                        txt += " NOT";
                                    }
                                    txt += " LIKE ";
                                    txt += config.RegExp;
                                }
                                break;
                            case ConditionTypeEnum.FileModified:
                                // The test here is the reverse of the ChangedPropertyValues case:
                                // only the exact text "Propertyvalue Changed" gives "Changed: ",
                                // so a null ValueChanged is labelled "Not Changed: ".
                                if (config.ValueChanged == "Propertyvalue Changed")
                                {
                                    txt += "Changed: ";
                                }
                                else
                                {
                                    txt += "Not Changed: ";
                                }
                                txt += config.FileChangeType;
                                break;
                            default:
                                // Reached for CompareProperties and any other type without a case
                                // above; no detail follows the prefix.
                                txt += "Custom: ";
                                break;
                        }
                        config.Name = txt;
                    }
                }
            }
        }

        /// <summary>
        /// Joins the names of the given properties with ", ", for example IDs for Name and Date
        /// give "Name, Date"; null or empty input gives "".
        /// </summary>
        private string GetPropertyList(List<MFIdentifier> propertyValues)
        {
            if (propertyValues == null || propertyValues.Count == 0)
            {
                return "";
            }
            try
            {
                string txt = "";
                foreach (MFIdentifier ident in propertyValues)
                {
                    // The loop ends every name with ", ", so the final Substring strips the last
                    // two characters, turning "Name, Date, " into "Name, Date".
                    PropertyDef pd = this.propertyDefCache.GetPropertyDef(ident.ID);
                    txt += pd.Name + ", ";
                }
                return txt.Substring(0, txt.Length - 2);
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// Renders basic search conditions as text, one "Property op values; " segment per
        /// condition, for example "Class =  Invoice; ". The doubled space comes from each lookup
        /// name being prefixed with a space.
        /// </summary>
        private string BasicConditionContent(Vault vault, ConditionsConfig condition)
        {
            if (condition.BasicConditions == null)
            {
                return "No Conditions";
            }
            string txt = "";
            try
            {
                // The configuration conditions are converted into API SearchCondition objects
                // against the vault, so property and item IDs can be resolved to names.
                foreach (SearchCondition sc in condition.BasicConditions.ToApiObject(vault))
                {
                    string condAsText = "";
                    switch (sc.ConditionType)
                    {
                        case MFConditionType.MFConditionTypeEqual:
                            condAsText = "=";
                            break;
                        case MFConditionType.MFConditionTypeContains:
                            condAsText = "contains";
                            break;
                        case MFConditionType.MFConditionTypeDoesNotContain:
                            condAsText = "does not contain";
                            break;
                        case MFConditionType.MFConditionTypeGreaterThan:
                            condAsText = ">";
                            break;
                        case MFConditionType.MFConditionTypeGreaterThanOrEqual:
                            condAsText = ">=";
                            break;
                        case MFConditionType.MFConditionTypeLessThan:
                            condAsText = "<";
                            break;
                        case MFConditionType.MFConditionTypeLessThanOrEqual:
                            condAsText = "<=";
                            break;
                        case MFConditionType.MFConditionTypeNotEqual:
                            condAsText = "!=";
                            break;
                        // Condition types without a case above are shown as "?" but still
                        // rendered.
                        default:
                            condAsText = "?";
                            break;
                    }
                    if (sc.Expression.Type == MFExpressionType.MFExpressionTypePropertyValue)
                    {
                        // The property definition supplies both the display name and, for lookups,
                        // the value list that each selected item ID is resolved against.
                        PropertyDef pd = this.propertyDefCache.GetPropertyDef(sc.Expression.DataPropertyValuePropertyDef);
                        string itemNames = "";
                        switch (sc.TypedValue.DataType)
                        {
                            case MFDataType.MFDatatypeLookup:
                            case MFDataType.MFDatatypeMultiSelectLookup:
                                // Every selected lookup is resolved to its value-list item name
                                // with a separate vault call; single lookups go through the same
                                // path as multi-select ones.
                                foreach (Lookup lookup in sc.TypedValue.GetValueAsLookups())
                                {
                                    string item = vault.ValueListItemOperations.GetValueListItemByID(pd.ValueList, lookup.Item).Name;
                                    itemNames += " " + item;
                                }
                                break;
                            default:
                                // Non-lookup types use the typed value's own display text.
                                itemNames = sc.TypedValue.DisplayValue;
                                break;
                        }
                        txt += pd.Name + " " + condAsText + " " + itemNames + "; ";
                    }
                    else if (sc.Expression.Type == MFExpressionType.MFExpressionTypeStatusValue && sc.Expression.DataStatusValueType == MFStatusType.MFStatusTypeObjectTypeID)
                    {
                        string itemNames = "";
                        foreach (Lookup lookup in sc.TypedValue.GetValueAsLookups())
                        {
                            string item = vault.ObjectTypeOperations.GetObjectType(lookup.Item).NameSingular;
                            itemNames += " " + item;
                        }
                        txt += "ObjType" + " " + condAsText + " " + itemNames + "; ";
                    }
                    else if (txt == "")
                    {
                        txt = "Custom";
                        break;
                    }
                }
            }
            catch (Exception) 
            { 
                txt = "Custom"; 
            }
            return txt;
        }

        /// <summary>
        /// Returns true only if every condition in conds passes; the first failing one returns
        /// false right away, and the rest are not evaluated. A null obj or a null or empty list
        /// passes. Entries with a null ConditionType are skipped and count as passing. errors is
        /// set only when a failure comes from an evaluation problem rather than a plain mismatch.
        /// mainObj is used only by the expression-based and CompareProperties types.
        /// </summary>
        public static bool CheckConditions(out bool errors, ObjVerEx obj, List<ConditionsConfig> conds, ObjVerEx mainObj = null)
        {
            ILogger logger = PcLog.GetLogger(typeof(ConditionFunctionality));
            errors = false;
            if (obj == null || conds == null || conds.Count < 1)
            {
                return true;
            }

            foreach (ConditionsConfig cond in conds)
            {
                if (cond.ConditionType != null)
                {
                    switch (cond.ConditionType)
                    {
                        case ConditionTypeEnum.BasicConditions:
                            if (!FulfillConditions(obj, cond.BasicConditions, cond.ReverseConditions))
                            {
                                return false;
                            }
                            break;
                        case ConditionTypeEnum.ChangedPropertyValues:
                            if (!ChangedPropertyValues(obj, cond.PropertyValues, cond.ValueChanged))
                            {
                                return false;
                            }
                            break;
                        case ConditionTypeEnum.PreviousObjectVersion:
                            if (!FulfillPreviousVersionConditions(obj, cond.BasicConditions, cond.ReverseConditions))
                            {
                                return false;
                            }
                            break;
                        case ConditionTypeEnum.ComparingToMainObject:
                            // String concatenation treats null parts as empty, so the combined
                            // text is empty only when all three parts are null or empty; in that
                            // case the condition fails without raising errors.
                            string txt = cond.FromMainObject + cond.ComparingOptions + cond.FromRelatedObject;
                            if (string.IsNullOrEmpty(txt))
                            {
                                return false;
                            }
                            else
                            {
                                // The main-object, option and related-object parts are evaluated
                                // as one expression, with both objects available to it.
                                if (!FulfillAdvancedConditionsSafe(out bool compMainErr, obj, mainObj, txt))
                                {
                                    if (compMainErr)
                                        errors = true;
                                    return false;
                                }
                            }
                            break;

                        case ConditionTypeEnum.AdvancedConditions:
                            // An empty advanced expression fails the condition but is not reported
                            // as an error.
                            if (string.IsNullOrEmpty(cond.AdvancedConditions))
                            {
                                return false;
                            }
                            if (!FulfillAdvancedConditionsSafe(out bool advCondErr, obj, mainObj, cond.AdvancedConditions))
                            {
                                if (advCondErr)
                                    errors = true;
                                return false;
                            }
                            break;
                        case ConditionTypeEnum.CompareProperties:
                            // A missing X or Y path is treated as a configuration error: it is
                            // logged and errors is raised, unlike the empty-input cases of the
                            // other types.
                            if (string.IsNullOrWhiteSpace(cond.ComparePropertyX) || string.IsNullOrWhiteSpace(cond.ComparePropertyY))
                            {
                                logger.Error($"Compare Properties condition requires both Property X and Property Y paths to be set.");
                                errors = true;
                                return false;
                            }
                            // Y is read from the main object only when that option is on and a
                            // main object was supplied; otherwise both paths are read from obj. X
                            // is always read from obj.
                            ObjVerEx compareObj = cond.ComparePropertiesUseMainObject && mainObj != null ? mainObj : obj;
                            if (!ComparePropertyValues(obj, compareObj, cond.ComparePropertyX, cond.ComparePropertyY, 
                                    cond.ComparePropertiesType, out bool compPropErr))
                            {
                                if (compPropErr)
                                    errors = true;
                                return false;
                            }
                            break;
                        case ConditionTypeEnum.MatchWithRegExp:
                            // Placeholders in both the test value and the pattern are expanded
                            // against obj; an empty Value expands to null, and the condition then
                            // fails quietly without raising errors.
                            var testValue = ExpandPlaceholders(obj, cond.Value);
                            var pattern = ExpandPlaceholders(obj, cond.RegExp);
                            // An empty RegExp also expands to null, and constructing the Regex
                            // from it throws, which the catch below reports as an error.
                            if (testValue == null)
                            {
                                return false;
                            }
                            try
                            {
                                // The timeout bounds matching time; a timeout throws and is caught
                                // below as an error.
                                Regex r = new Regex(pattern, RegexOptions.None, Constants.RegexTimeout);
                                if (!r.IsMatch(testValue))
                                {
                                    // With "Do not Match with RegExp" the outcome is inverted: a
                                    // non-match passes and a match fails. Any other MatchRegExp
                                    // value, including null, requires a match.
                                    if (cond.MatchRegExp != "Do not Match with RegExp")
                                    {
                                        return false;
                                    }
                                }
                                else
                                {
                                    if (cond.MatchRegExp == "Do not Match with RegExp")
                                    {
                                        return false;
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                errors = true;
                                logger.Error(ex, $"Regular Expression cannot be checked. RegExp: {pattern} value: {testValue}");
                                return false;
                            }
                            break;
                        case ConditionTypeEnum.FileModified:
                            // A missing file change type fails the condition without raising
                            // errors.
                            if (cond.FileChangeType == null)
                            {
                                return false;
                            }
                            // File changes are taken from the change set of obj, which is built
                            // once here and shared by whichever check the switch picks.
                            var changes = new ObjVerChanges(obj);
                            // Each known change type is inverted when ValueChanged is exactly
                            // "Propertyvalue Not Changed". An unrecognised change type yields
                            // false, so the condition fails without raising errors.
                            bool fileChanged = cond.FileChangeType switch
                            {
                                "Files Edited" =>
                                    cond.ValueChanged == "Propertyvalue Not Changed" ? !changes.HaveFilesChanged() : changes.HaveFilesChanged(),
                                "File Added" =>
                                    cond.ValueChanged == "Propertyvalue Not Changed" ? !changes.HaveFilesBeenAdded() : changes.HaveFilesBeenAdded(),
                                "File Removed" =>
                                    cond.ValueChanged == "Propertyvalue Not Changed" ? !changes.HaveFilesBeenRemoved() : changes.HaveFilesBeenRemoved(),
                                "Existing File Edited" =>
                                    cond.ValueChanged == "Propertyvalue Not Changed" ? !changes.HaveExistingFilesChanged() : changes.HaveExistingFilesChanged(),
                                "File Renamed" =>
                                    cond.ValueChanged == "Propertyvalue Not Changed" ? !changes.HaveFilesBeenRenamed() : changes.HaveFilesBeenRenamed(),
                                _ => false
                            };
                            if (!fileChanged)
                                return false;
                            break;
                        default:
                            // Condition types without their own case are evaluated as basic search
                            // conditions.
                            if (!FulfillConditions(obj, cond.BasicConditions, cond.ReverseConditions))
                            {
                                return false;
                            }
                            break;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Fulfill Conditions with error suppressing
        /// </summary>
        public static bool FulfillAdvancedConditionsSafe(out bool errors, ObjVerEx obj, ObjVerEx mainObj, string expression)
        {
            ILogger logger = PcLog.GetLogger(typeof(ConditionFunctionality));
            errors = false;
            if (string.IsNullOrEmpty(expression))
            {
                return false;
            }

            try
            {
                var parameterized = NCalcEvaluator.CreateParameterizedExpression(obj, expression, mainObj);
                // A missing or empty parameterized expression fails quietly, without raising
                // errors.
                if (parameterized == null || string.IsNullOrEmpty(parameterized.Expression))
                {
                    return false;
                }

                // Log the parameterized expression and all parameters for debugging
                logger.Debug($"[AdvancedCondition] Original: {expression}");
                logger.Debug($"[AdvancedCondition] Parameterized: {parameterized.Expression}");
                foreach (var kvp in parameterized.Parameters)
                {
                    logger.Debug($"[AdvancedCondition] Param [{kvp.Key}] = {kvp.Value} (Type: {kvp.Value?.GetType().Name ?? "null"})");
                }

                var result = NCalcEvaluator.EvaluateParameterized(parameterized);
                
                logger.Debug($"[AdvancedCondition] Result: {result} (Type: {result?.GetType().Name ?? "null"})");

                // Non-boolean results are compared as lower-cased text: "true", "1" and "yes"
                // pass. An integer 1 passes, an integer 2 or the text "no" fails, and a null
                // result fails.
                if (result is bool boolResult)
                {
                    return boolResult;
                }
                else if (result != null)
                {
                    var strResult = result.ToString().ToLowerInvariant();
                    return strResult == "true" || strResult == "1" || strResult == "yes";
                }
                return false;
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"Safe condition evaluation failed: {expression}");
                errors = true;
                return false;
            }
        }

        /// <summary>
        /// Passes if at least one listed property matches the requested mode. With properties A and
        /// B in "Propertyvalue Not Changed" mode, the condition passes when A changed but B did
        /// not. A null obj or an empty property list fails.
        /// </summary>
        private static bool ChangedPropertyValues(ObjVerEx obj, List<MFIdentifier> propertyValues, string valueChanged)
        {
            if (obj == null || propertyValues == null || propertyValues.Count < 1)
            {
                return false;
            }
            // When obj has no previous version, prevVer stays null and every property present on
            // obj counts as changed.
            var prevVer = obj.PreviousVersion;
            // Propertyvalue Changed = true, Propertyvalue Not Changed = false
            bool willBeChanged = true;
            // Only the exact text "Propertyvalue Not Changed" selects the unchanged mode; any
            // other value, including null, means changed.
            if (valueChanged == "Propertyvalue Not Changed")
            {
                willBeChanged = false;
            }
            foreach (MFIdentifier ident in propertyValues)
            {
                bool isChanged = IsPropertyValueChanged(obj, prevVer, ident);
                if (isChanged && willBeChanged || !isChanged && !willBeChanged)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Reports whether a property differs between the previous and current version. If it is
        /// absent from both, it is unchanged. If it is present on only one side, it counts as
        /// changed, so a property added to or removed from the object counts as a change.
        /// </summary>
        private static bool IsPropertyValueChanged(ObjVerEx obj, ObjVerEx prevVer, MFIdentifier propertyValue)
        {
            PropertyValue oldVal = null;
            PropertyValue curVal = null;
            if (prevVer != null)
            {
                oldVal = prevVer.GetProperty(propertyValue);
            }
            
            curVal = obj.GetProperty(propertyValue);
            
            if (oldVal == null && curVal == null)
            {
                return false;
            }
            if (oldVal == null || curVal == null)
            {
                return true;
            }

            // Special handling for Text and MultiLineText types: compare display values
            var dataType = curVal.TypedValue.DataType;
            if (dataType == MFDataType.MFDatatypeText || dataType == MFDataType.MFDatatypeMultiLineText)
            {
                var oldDisplay = oldVal.TypedValue.DisplayValue;
                var curDisplay = curVal.TypedValue.DisplayValue;
                // Treat null and empty string as equal
                if (oldDisplay == null) oldDisplay = "";
                if (curDisplay == null) curDisplay = "";
                // Ordinal comparison, so a difference only in letter case counts as a change,
                // while null versus empty text does not.
                return !string.Equals(oldDisplay, curDisplay, StringComparison.Ordinal);
            }

            // Standard comparison for all other types
            return !curVal.IsEqual(oldVal, EqualityCompareOptions.OnlyNonUserSpecificProps);
        }

        /// <summary>
        /// Expands path X on objX and path Y on objY and compares the results under comparisonType.
        /// Lookup values are compared as sets of item IDs, and other values as expanded text. An
        /// unknown comparison type or any exception sets error and returns false.
        /// </summary>
        private static bool ComparePropertyValues(ObjVerEx objX, ObjVerEx objY, string propertyPathX, string propertyPathY, 
    string comparisonType, out bool error)
        {
            ILogger logger = PcLog.GetLogger(typeof(ConditionFunctionality));
            error = false;
            try
            {
                // Missing values are hidden so they expand to nothing, and digit grouping is
                // turned off so numbers expand as plain digits; both make the expanded values
                // predictable to compare.
                var settings = new MFiles.VAF.Placeholders.PlaceholderTemplateSettings
                {
                    HideMissingValues = true,
                    UseNumericDigitGrouping = false
                };
                
                var expandedX = objX.ExpandPlaceholders(propertyPathX, settings);
                var expandedY = objY.ExpandPlaceholders(propertyPathY, settings);
                
                // Try to get lookup values first
                var lookupsX = expandedX.GetExpandedValues<MFilesAPI.Lookup>().Where(l => l != null).ToList();
                var lookupsY = expandedY.GetExpandedValues<MFilesAPI.Lookup>().Where(l => l != null).ToList();
                
                // If either side yields lookups, both sides are compared as lookup ID sets, even
                // if the other side has no lookups and only text.
                if (lookupsX.Any() || lookupsY.Any())
                {
                    // Compare lookup IDs for object relations
                    var idsX = new HashSet<int>(lookupsX.Select(l => l.Item));
                    var idsY = new HashSet<int>(lookupsY.Select(l => l.Item));
                    
                    bool xEmpty = idsX.Count == 0;
                    bool yEmpty = idsY.Count == 0;
                    
                    switch (comparisonType)
                    {
                        case "Equal":
                            // Two empty sets count as equal, while one empty and one non-empty set
                            // count as different.
                            if (xEmpty && yEmpty)
                                return true;
                            if (xEmpty || yEmpty)
                                return false;
                            return idsX.SetEquals(idsY);
                        case "Not Equal":
                            if (xEmpty && yEmpty)
                                return false;
                            if (xEmpty || yEmpty)
                                return true;
                            return !idsX.SetEquals(idsY);
                        case "X Included in Y":
                            // An empty X is contained in any Y, so it passes before Y is checked;
                            // a non-empty X cannot be contained in an empty Y.
                            if (xEmpty)
                                return true;
                            if (yEmpty)
                                return false;
                            return idsX.All(id => idsY.Contains(id));
                        case "X Not Included in Y":
                            if (xEmpty)
                                return false;
                            if (yEmpty)
                                return true;
                            return !idsX.All(id => idsY.Contains(id));
                        case "Y Included in X":
                            if (yEmpty)
                                return true;
                            if (xEmpty)
                                return false;
                            return idsY.All(id => idsX.Contains(id));
                        case "Y Not Included in X":
                            if (yEmpty)
                                return false;
                            if (xEmpty)
                                return true;
                            return !idsY.All(id => idsX.Contains(id));
                        case "Any Match":
                            // Any Match needs a shared ID, so an empty side never matches, and No
                            // Match below passes whenever either side is empty.
                            if (xEmpty || yEmpty)
                                return false;
                            return idsX.Intersect(idsY).Any();
                        case "No Match":
                            if (xEmpty || yEmpty)
                                return true;
                            return !idsX.Intersect(idsY).Any();
                        default:
                            logger.Error($"Unknown comparison type: {comparisonType}");
                            error = true;
                            return false;
                    }
                }
                else
                {
                    // Fall back to text comparison for text properties
                    string textX = expandedX.Text ?? "";
                    string textY = expandedY.Text ?? "";
                    
                    bool xEmpty = string.IsNullOrEmpty(textX);
                    bool yEmpty = string.IsNullOrEmpty(textY);
                    
                    switch (comparisonType)
                    {
                        case "Equal":
                            // Equality here has no empty-side special case, so two empty values
                            // are equal and not unequal.
                            return textX == textY;
                        case "Not Equal":
                            return textX != textY;
                        case "X Included in Y":
                            if (xEmpty)
                                return true;
                            if (yEmpty)
                                return false;
                            // Contains on strings is ordinal and case-sensitive; for example
                            // "Invoice" does not contain "invoice".
                            return textY.Contains(textX);
                        case "X Not Included in Y":
                            if (xEmpty)
                                return false;
                            if (yEmpty)
                                return true;
                            return !textY.Contains(textX);
                        case "Y Included in X":
                            if (yEmpty)
                                return true;
                            if (xEmpty)
                                return false;
                            return textX.Contains(textY);
                        case "Y Not Included in X":
                            if (yEmpty)
                                return false;
                            if (xEmpty)
                                return true;
                            return !textX.Contains(textY);
                        case "Any Match":
                        case "No Match":
                            // For text, a "match" means the two values are identical and
                            // non-empty, so two empty values give false for Any Match and true for
                            // No Match.
                            bool bothNonEmptyEqual = (textX == textY) && !xEmpty;
                            return comparisonType == "Any Match" ? bothNonEmptyEqual : !bothNonEmptyEqual;
                        default:
                            logger.Error($"Unknown comparison type: {comparisonType}");
                            error = true;
                            return false;
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"Error comparing properties with paths '{propertyPathX}' and '{propertyPathY}'");
                error = true;
                return false;
            }
        }

        /// <summary>
        /// Expands placeholders in expression against obj; a null or empty expression returns null
        /// instead of being expanded, and callers use that null to detect a missing value.
        /// </summary>
        private static string ExpandPlaceholders(ObjVerEx obj, string expression)
        {
            if (string.IsNullOrEmpty(expression))
            {
                return null;
            }
            return obj.ExpandPlaceholderText(expression, true, false);
        }

        /// <summary>
        /// Applies basic conditions to the previous version of obj. When obj is null or has no
        /// previous version, the result is false regardless of shouldNotMatch.
        /// </summary>
        private static bool FulfillPreviousVersionConditions(ObjVerEx obj, MFiles.VAF.Configuration.JsonAdaptor.SearchConditionsJA basicConditions, bool shouldNotMatch)
        {
            if (obj == null || obj.PreviousVersion == null)
            {
                return false;
            }
            return FulfillConditions(obj.PreviousVersion, basicConditions, shouldNotMatch);
        }

        /// <summary>
        /// Matches obj against search conditions and inverts the result when shouldNotMatch is set.
        /// With no conditions configured, the result is true, or false when reversed.
        /// </summary>
        private static bool FulfillConditions(ObjVerEx obj, MFiles.VAF.Configuration.JsonAdaptor.SearchConditionsJA cond, bool shouldNotMatch)
        {
            var logger = PcLog.GetLogger(typeof(ConditionFunctionality));
            if (cond == null)
            {
                bool noCondResult = !shouldNotMatch;
                logger.Debug($"[BasicConditions] cond is null, shouldNotMatch={shouldNotMatch}, result={noCondResult}");
                return noCondResult;
            }

            bool matchResult = cond.IsMatch(obj, true, -100);
            bool result;
            if (shouldNotMatch)
            {
                result = !matchResult;
            }
            else
            {
                result = matchResult;
            }

            logger.Debug($"[BasicConditions] IsMatch={matchResult}, shouldNotMatch(ReverseConditions)={shouldNotMatch}, result={result}");
            return result;
        }

        /// <summary>
        /// Validate conditions
        /// </summary>
        /// <param name="relatedObject">Whether there is a related object to compare with the main object</param>
        public static IEnumerable<ValidationFinding> ValidateConditions(List<ConditionsConfig> conds, bool relatedObject = false)
        {
            if (conds != null && conds.Count > 0)
            {
                foreach (ConditionsConfig cond in conds)
                {
                    if (cond != null)
                    {
                        foreach (ValidationFinding finding in ValidateCondition(cond, relatedObject))
                        {
                            yield return new ValidationFinding(finding.Type, "conditions." + cond.Name + "." + finding.Reference, finding.Description);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Only two configured types can raise warnings: ChangedPropertyValues without selected
        /// properties, and ComparingToMainObject when no related object exists. An enum value with
        /// no case is an error. A null ConditionType produces no findings.
        /// </summary>
        private static IEnumerable<ValidationFinding> ValidateCondition(ConditionsConfig cond, bool relatedObject)
        {
            if (cond.ConditionType != null)
            {
                switch (cond.ConditionType)
                {
                    case ConditionTypeEnum.BasicConditions:
                        break;
                    case ConditionTypeEnum.ChangedPropertyValues:
                        if (cond.PropertyValues == null || cond.PropertyValues.Count < 1)
                        {
                            yield return new ValidationFinding(ValidationFindingType.Warning, "PropertyValues", "Propertyvalues should be selected");
                        }
                        break;
                    case ConditionTypeEnum.PreviousObjectVersion:
                        break;
                    case ConditionTypeEnum.ComparingToMainObject:
                        if (!relatedObject)
                        {
                            yield return new ValidationFinding(ValidationFindingType.Warning, "Condition Type", "Comparing to Main Object mode can only be used when there is related object to compare.");
                        }
                        break;
                    case ConditionTypeEnum.CompareProperties:
                        break;
                    case ConditionTypeEnum.AdvancedConditions:
                        break;
                    case ConditionTypeEnum.MatchWithRegExp:
                        break;
                    case ConditionTypeEnum.FileModified:
                        break;
                    default:
                        yield return new ValidationFinding(ValidationFindingType.Error, "ConditionType", $"Unknown condition type '{cond.ConditionType}'.");
                        break;
                }
            }
        }
    }
}
