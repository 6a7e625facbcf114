/*
 * Computes a configured property's new value from an expression and writes it onto an object,
 * optionally reading the inputs from a separate source object. Calculate reads the target
 * property's data type and sends text, typed scalar and lookup properties down separate paths.
 * Each path evaluates through TryEvaluateParameterized, which refuses to evaluate while
 * placeholder tokens remain unresolved. Text falls back to plain placeholder expansion when
 * evaluation throws, scalars are converted by CoerceResult, and lookup results are resolved
 * against the property's value list before being set or merged. Failures are logged and end with
 * the property cleared or given an empty lookup set rather than thrown.
 */
using MFiles.VAF;
using MFiles.VAF.Common;
using MFiles.VAF.Configuration;
using MFiles.VAF.Configuration.Logging;
using MFiles.VAF.Extensions;
using MFilesAPI;
using Newtonsoft.Json;
using NCalc;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace ConsultingPropertyCalculator
{
    public class CalculateExpression : Calculation
    {
        /// <summary>
        /// The raw expression; when it is null, Calculate clears the target property instead of
        /// evaluating anything.
        /// </summary>
        private readonly string expression;
        /// <summary>
        /// When true, text results are joined to the existing text and multiselect lookups are
        /// merged with the existing items instead of replacing them.
        /// </summary>
        private readonly bool saveOldValues;
        /// <summary>
        /// Only read together with saveOldValues on text properties; it puts the new result above
        /// the existing text instead of below it.
        /// </summary>
        private readonly bool addToBeginnig;

        /// <summary>
        /// when specified, the expression values and functions are fetched from this object instead of from the
        /// object being updated. The update still applies onto the object of interest.
        /// </summary>
        private readonly ObjVerEx valuesFromObject;

        public CalculateExpression(CommonCalculationSettings calculationSettings, string expression, bool saveOldValues, bool addToBeginnig, ObjVerEx valuesFromObject = null) : base(calculationSettings)
        {
            this.expression = expression;
            this.saveOldValues = saveOldValues;
            this.addToBeginnig = addToBeginnig;
            this.valuesFromObject = valuesFromObject;
        }

        /// <summary>
        /// Findings are produced lazily. The missing-property error ends the sequence because the
        /// property definition lookup below needs SetValueTo.
        /// </summary>
        public override IEnumerable<ValidationFinding> Validate()
        {
            if (this.CalculatedProperty.SetValueTo == null)
            {
                yield return new ValidationFinding(ValidationFindingType.Error, "Property for Value", "Property for value cannot be empty.");
                yield break;
            }

            else if (this.CalculatedProperty.KeepPreviousContent)
            {
                PropertyDef propertyDef = PropertyDefCache.GetPropertyDef(this.CalculatedProperty.SetValueTo);

                // Only multiselect lookups and multiline text are checked for keeping previous
                // content, so any other type gets a warning and the beginning-placement check is
                // skipped.
                if (propertyDef.DataType != MFDataType.MFDatatypeMultiSelectLookup && propertyDef.DataType != MFDataType.MFDatatypeMultiLineText)
                {
                    yield return new ValidationFinding(ValidationFindingType.Warning, "KeepPreviousContent", "Setting value to yes only affects with multiselect lookup and multiline text properties.");
                }

                else if (this.CalculatedProperty.AddNewValuesToBeginning && propertyDef.DataType != MFDataType.MFDatatypeMultiLineText)
                {
                    yield return new ValidationFinding(ValidationFindingType.Warning, "AddNewValuesToBeginning", "Setting value to yes only affects with multiline text properties.");
                }
            }
        }

        public override void Calculate(ObjVerEx obj)
        {
            // A missing object or target property is logged and nothing is written.
            if (obj == null || SetValueTo == null)
            {
                Logger.Error($"Configurations are invalid. Property for value or Expression is missing.");
                return;
            }

            // The data type is resolved before the expression check so that a null expression can
            // still clear the property with its correct type.
            MFDataType datatype = this.PropertyDefCache.GetPropertyDef(SetValueTo).DataType;
            if (expression == null)
            {
                obj.SetProperty(SetValueTo, datatype, null);
                return;
            }

            // Values are read from valuesFromObject when it is set, but every write below goes to
            // obj.
            ObjVerEx sourceObj = this.valuesFromObject ?? obj;

            // Data types outside these cases fall through with no write, which leaves the property
            // unchanged.
            switch (datatype)
            {
                case MFDataType.MFDatatypeText:
                case MFDataType.MFDatatypeMultiLineText:
                    this.ApplyTextValue(obj, sourceObj, datatype);
                    break;

                case MFDataType.MFDatatypeBoolean:
                case MFDataType.MFDatatypeDate:
                case MFDataType.MFDatatypeInteger:
                case MFDataType.MFDatatypeTime:
                case MFDataType.MFDatatypeFloating:
                case MFDataType.MFDatatypeInteger64:
                case MFDataType.MFDatatypeTimestamp:
                    // Typed single-value properties: the expression is evaluated directly and the result
                    // is applied as a typed value to preserve the native data type.
                    this.ApplyEvaluatedValue(obj, sourceObj, datatype);
                    break;

                case MFDataType.MFDatatypeLookup:
                case MFDataType.MFDatatypeMultiSelectLookup:
                    this.ApplyLookupValue(obj, sourceObj, datatype);
                    break;
            }
        }

        private void ApplyTextValue(ObjVerEx obj, ObjVerEx sourceObj, MFDataType datatype)
        {
            string result;
            // When the value is not evaluated as an expression, the configured text is only
            // placeholder-expanded.
            if (this.CalculatedProperty.EvaluateAsExpression)
            {
                try
                {
                    // A false return means placeholder tokens were left unresolved, so the
                    // property is cleared rather than written with raw tokens.
                    if (!this.TryEvaluateParameterized(sourceObj, out object evaluated))
                    {
                        obj.SetProperty(SetValueTo, datatype, null);
                        return;
                    }

                    // A null evaluation result becomes an empty string.
                    result = evaluated?.ToString() ?? "";
                }
                catch (Exception e)
                {
                    Logger.Error(e, $"Expression evaluation failed for property {this.SetValueTo}. Expression: {this.expression}");
                    // An expression that throws is retried as a plain placeholder template, so the
                    // text property still receives the expanded text.
                    result = this.ExpandText(sourceObj, datatype);
                }
            }
            else
            {
                result = this.ExpandText(sourceObj, datatype);
            }

            // Joining only happens when the existing value is non-empty. For example, current "A"
            // and result "B" give "A", a newline, then "B", or "B", a newline, then "A" when
            // addToBeginnig is set.
            if (this.saveOldValues && obj.HasValue(SetValueTo) && obj.GetPropertyText(SetValueTo) != "")
            {
                string currentValue = obj.GetPropertyText(SetValueTo);
                result = this.addToBeginnig
                    ? result + Environment.NewLine + currentValue
                    : currentValue + Environment.NewLine + result;
            }

            obj.SetProperty(SetValueTo, datatype, result);
        }

        private void ApplyEvaluatedValue(ObjVerEx obj, ObjVerEx sourceObj, MFDataType datatype)
        {
            try
            {
                // Unresolved placeholders clear the property, the same as on the text path.
                if (!this.TryEvaluateParameterized(sourceObj, out object result))
                {
                    obj.SetProperty(SetValueTo, datatype, null);
                    return;
                }

                // Date and boolean results may arrive as strings, so they are converted first.
                // Other types are written as returned.
                object coercedValue = CoerceResult(result, datatype);
                obj.SetProperty(SetValueTo, datatype, coercedValue);
            }
            catch (Exception e)
            {
                Logger.Error(e, $"Expression for property {this.SetValueTo} is not valid. Please check Property Calculators configurations.");
                // Any evaluation or write failure leaves the property empty.
                obj.SetProperty(SetValueTo, datatype, null);
            }
        }

        /// <summary>
        /// Converts an evaluation result to the value expected for the data type. Date, time and
        /// timestamp accept a DateTime or any string that DateTime.TryParse understands; anything
        /// else gives null. Booleans accept a bool, or the text "true" or "yes" in any case, or
        /// exactly "1". Everything else, including null, becomes false, so "Yes" gives true and "2"
        /// gives false.
        /// </summary>
        internal static object CoerceResult(object result, MFDataType datatype)
        {
            switch (datatype)
            {
                case MFDataType.MFDatatypeDate:
                case MFDataType.MFDatatypeTime:
                case MFDataType.MFDatatypeTimestamp:
                    return result is DateTime dt ? dt : DateTime.TryParse(result?.ToString(), out DateTime parsed) ? (object)parsed : null;

                case MFDataType.MFDatatypeBoolean:
                    if (result is bool b) return b;
                    var boolStr = result?.ToString() ?? "";
                    return boolStr.ToLowerInvariant() == "true" || boolStr == "1" || boolStr.ToLowerInvariant() == "yes";

                default:
                    return result;
            }
        }

        private void ApplyLookupValue(ObjVerEx obj, ObjVerEx sourceObj, MFDataType datatype)
        {
            List<Lookup> lookupList;
            try
            {
                // Unresolved placeholders yield an empty list. That clears a single lookup, or
                // keeps only the existing items of a multiselect when old values are saved.
                if (!this.TryEvaluateParameterized(sourceObj, out object result))
                {
                    lookupList = new List<Lookup>();
                }
                else
                {
                    lookupList = this.ResolveToLookups(result, obj);
                }
            }
            catch (Exception e)
            {
                Logger.Error(e, $"Failed to evaluate expression for lookup property {this.SetValueTo}: {e.Message}");
                // Errors also end in an empty list, so the property is cleared or kept as
                // described above rather than left partially set.
                lookupList = new List<Lookup>();
            }

            this.ApplyLookupsToProperty(obj, datatype, lookupList);
        }

        /// <summary>
        /// Expands placeholder tokens in the configured expression.
        /// Text and multiline-text property expansions suppress missing values; digit grouping is disabled,
        /// so numbers are formatted as plain numbers.
        /// </summary>
        private string ExpandText(ObjVerEx sourceObj, MFDataType datatype)
        {
            bool isTextProperty = datatype == MFDataType.MFDatatypeMultiLineText || datatype == MFDataType.MFDatatypeText;
            var settings = new MFiles.VAF.Placeholders.PlaceholderTemplateSettings
            {
                HideMissingValues = isTextProperty,
                UseNumericDigitGrouping = false,
                CommandProviders = MFiles.VAF.Placeholders.CommandProviders.GetDefaultProviders()
            };
            // Placeholders are read from sourceObj, so when valuesFromObject is set the text
            // reflects that object.
            return sourceObj.ExpandPlaceholders(this.expression, settings).Text;
        }

        private bool TryEvaluateParameterized(ObjVerEx sourceObj, out object result)
        {
            // The unresolved-token check below runs on the parameterized text, not on the raw
            // expression.
            ParameterizedExpression parsed = NCalcEvaluator.CreateParameterizedExpression(sourceObj, expression);

            // Match unresolved placeholder tokens such as %SomeToken% but not NCalc modulo (e.g. "10 % 3", "x % y").
            // Built-in property names like %Created%, %NextWorkflowState% contain no spaces.
            // Dotted property references like %ValueList.nextNumber% are also protected.
            if (Regex.IsMatch(parsed.Expression, @"%[A-Z\.]\S*?%"))
            {
                // The pattern needs an uppercase letter or a dot right after the opening percent
                // sign and no whitespace before the closing one. %Created% therefore stops
                // evaluation, while "10 % 3" and lowercase tokens do not.
                result = null;
                return false;
            }

            // This is reached only when no token is left. Evaluation exceptions propagate to the
            // callers' catch blocks.
            result = NCalcEvaluator.EvaluateParameterized(parsed);
            return true;
        }

        private void ApplyLookupsToProperty(ObjVerEx obj, MFDataType datatype, List<Lookup> lookupList)
        {
            // A single lookup is cleared first and then given only the first resolved item. Extra
            // items are dropped, and an empty list leaves the property empty.
            if (datatype == MFDataType.MFDatatypeLookup)
            {
                obj.SetProperty(SetValueTo, MFDataType.MFDatatypeLookup, null);
                var pv = obj.GetProperty(SetValueTo);
                if (lookupList.Count > 0)
                {
                    Lookup lookup = lookupList.FirstOrDefault();
                    var lookups = new MFilesAPI.Lookups();
                    lookups.Add(-1, lookup);
                    pv.Value.SetValue(pv.Value.DataType, lookups);
                    obj.SetProperty(pv);
                }

                return;
            }

            // A multiselect is reset unless old values are kept and already exist, so the merge
            // below starts from either nothing or the current items.
            if (!this.saveOldValues || !obj.HasValue(SetValueTo))
            {
                obj.SetProperty(SetValueTo, MFDataType.MFDatatypeMultiSelectLookup, null);
            }

            var propertyValue = obj.GetProperty(SetValueTo);
            var currentLookups = new MFilesAPI.Lookups();
            // A cleared property has no lookups to read, so the empty collection is kept.
            if (obj.HasValue(SetValueTo))
            {
                currentLookups = propertyValue.Value.GetValueAsLookups();
            }

            foreach (var lookup in lookupList)
            {
                // Items are compared by Item ID only, which also skips repeats within lookupList.
                // For example, current {5, 7} with results {7, 9, 9} becomes {5, 7, 9}.
                if (currentLookups.GetLookupIndexByItem(lookup.Item) == -1)
                {
                    currentLookups.Add(-1, lookup);
                }
            }

            propertyValue.Value.SetValue(propertyValue.Value.DataType, currentLookups);
            obj.SetProperty(propertyValue);
        }

        private List<Lookup> ResolveToLookups(object result, ObjVerEx obj)
        {
            var lookups = new List<Lookup>();
            if (result == null) return lookups;

            // The target property's value list, used when resolving by name or external ID.
            int valueListId = PropertyDefCache.GetPropertyDef(this.SetValueTo).ValueList;

            // The type checks run in this order and the first match wins. Unlisted types, such as
            // a floating-point number, resolve to nothing.
            if (result is Lookup lkup)
            {
                lookups.Add(lkup);
                return lookups;
            }

            if (result is List<Lookup> lkupList)
            {
                lookups.AddRange(lkupList);
                return lookups;
            }

            if (result is ComparableLookupList cmp)
            {
                lookups.AddRange(cmp.Lookups);
                return lookups;
            }

            if (result is LookupByExternalId byExtId)
            {
                Lookup resolved = ResolveByExternalId(obj.Vault, valueListId, byExtId.ExternalId);
                if (resolved != null) lookups.Add(resolved);
                return lookups;
            }

            if (result is LookupByName byName)
            {
                Lookup resolved = ResolveByName(obj.Vault, valueListId, byName.Name);
                if (resolved != null) lookups.Add(resolved);
                return lookups;
            }

            // Numeric results are taken as item IDs with Version -1, without checking that the
            // item exists.
            if (result is int intId)
            {
                lookups.Add(new Lookup { Item = intId, Version = -1 });
                return lookups;
            }

            if (result is long longId)
            {
                // Values outside the int range give an empty list instead of overflowing the cast.
                if (longId >= int.MinValue && longId <= int.MaxValue)
                {
                    lookups.Add(new Lookup { Item = (int)longId, Version = -1 });
                }
                return lookups;
            }

            // Plain strings are matched against item names, the same way as LookupByName.
            if (result is string str && !string.IsNullOrEmpty(str))
            {
                Lookup resolved = ResolveByName(obj.Vault, valueListId, str);
                if (resolved != null) lookups.Add(resolved);
            }

            return lookups;
        }

        private Lookup ResolveByExternalId(Vault vault, int valueListId, string externalId)
        {
            try
            {
                // Any exception from this call is logged as a warning and results in null.
                ValueListItem item = vault.ValueListItemOperations.GetValueListItemByDisplayID(valueListId, externalId);
                if (item != null)
                {
                    return new Lookup { Item = item.ID, Version = -1, DisplayValue = item.Name };
                }
            }
            catch (Exception ex)
            {
                Logger.Warn($"Failed to resolve lookup by external ID '{externalId}': {ex.Message}");
            }
            return null;
        }

        private Lookup ResolveByName(Vault vault, int valueListId, string name)
        {
            try
            {
                // The search condition matches items whose name equals the text.
                var conditions = new SearchConditions();
                var condition = new SearchCondition();
                condition.ConditionType = MFConditionType.MFConditionTypeEqual;
                condition.Expression.SetValueListItemExpression(MFValueListItemPropertyDef.MFValueListItemPropertyDefName);
                condition.TypedValue.SetValue(MFDataType.MFDatatypeText, name);
                conditions.Add(-1, condition);

                ValueListItemSearchResults results = vault.ValueListItemOperations.SearchForValueListItemsEx(valueListId, conditions);
                if (results.Count > 0)
                {
                    if (results.Count > 1)
                    {
                        // Multiple value list items share this name. Warn rather than guessing silently.
                        Logger.Warn($"Value list {valueListId}: name '{name}' matched {results.Count} items; using the first.");
                    }
                    // M-Files API collections are indexed from 1, so this is the first match, the
                    // one the warning refers to.
                    ValueListItem item = results[1];
                    return new Lookup { Item = item.ID, Version = -1, DisplayValue = item.Name };
                }
            }
            catch (Exception ex)
            {
                Logger.Warn($"Failed to resolve lookup by name '{name}': {ex.Message}");
            }
            return null;
        }

    }
}
