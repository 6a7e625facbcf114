using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using MFiles.VAF;
using MFiles.VAF.AdminConfigurations;
using MFiles.VAF.Configuration;
using MFiles.VAF.Configuration.AdminConfigurations;
using MFiles.VAF.Configuration.Domain;
using MFiles.VAF.Configuration.Domain.ClientDirective;
using MFiles.VAF.Configuration.Interfaces.Domain;
using MFilesAPI;
using Newtonsoft.Json;

namespace ConsultingPropertyCalculator
{
    /// <summary>
    /// Admin command for evaluating test expressions.
    /// </summary>
    public class EvaluateExpressionCommand
    {
        public const string CommandId = "__EvaluateExpression";

        public static CustomDomainCommand Create()
        {
            return new CustomDomainCommand
            {
                ID = CommandId,
                DisplayName = "Evaluate Expression",
                Locations = new List<ICommandLocation>(),
                Execute = EvaluateExpression
            };
        }

        private static void EvaluateExpression(IConfigurationRequestContext context, ClientOperations clientOps)
        {
            var result = new EvaluateExpressionResult();

            try
            {
                var eventHandlerContext = (EventHandlerRequestContext)context;
                // The operand is the input parameter that follows the command ID, so the ID must
                // appear and must not be the last entry.
                var expressionIndex = eventHandlerContext.Environment.InputParams.FindIndex(s => s == CommandId);
                
                if (expressionIndex < 0 || expressionIndex + 1 >= eventHandlerContext.Environment.InputParams.Count)
                {
                    result.Error = "Invalid command parameters";
                }
                else
                {
                    var jsonInput = eventHandlerContext.Environment.InputParams[expressionIndex + 1];
                    // A null parameter deserializes as an empty object, so the request falls
                    // through to the "No expression provided" error rather than failing on null.
                    var request = JsonConvert.DeserializeObject<EvaluateExpressionRequest>(jsonInput ?? "{}");

                    if (string.IsNullOrWhiteSpace(request?.Expression))
                    {
                        result.Error = "No expression provided";
                    }
                    else
                    {
                        var expression = request.Expression;
                        
                        // Build placeholder data dictionary from test variables
                        var placeholderDataDict = new Dictionary<string, PlaceholderData>(StringComparer.OrdinalIgnoreCase);
                        
                        // Extract placeholders from expression
                        var extractedKeys = NCalcEvaluator.ExtractPlaceholderKeys(expression);
                        
                        // Build variable lookup
                        if (request.Variables != null && extractedKeys.Count > 0)
                        {
                            // Keys with no matching variable get no entry, so the evaluator sees
                            // them as unbound and the evaluation error comes back in the result.
                            foreach (var key in extractedKeys)
                            {
                                var value = FindVariableValue(key, request.Variables);
                                if (value != null)
                                {
                                    // The type is resolved per key, and a known property
                                    // definition overrides the requested target type.
                                    var data = CreatePlaceholderData(key, value, request.TargetType, context.Vault);
                                    placeholderDataDict[key] = data;
                                }
                            }
                        }
                        
                        // Transform placeholders to square bracket format
                        var processed = expression;
                        // Every %key% becomes [key] even without a test value, so the processed
                        // expression always shows NCalc parameter syntax.
                        foreach (var key in extractedKeys)
                        {
                            // Handle multi-select lookup chains (e.g., L.X__PROPERTY_Y.PROPERTY_Z)
                            // These should create a List of strings for ANY/IN operations
                            if (placeholderDataDict.TryGetValue(key, out var dataForKey) 
                                && IsMsluChainKey(key))
                            {
                                // For MSLU chains with delimiter, create a list
                                var rawValue = FindVariableValue(key, request.Variables);
                                // Only a ';' splits a chain value into a list, so "1,2" stays a
                                // single value here even though the lookup parsers accept commas.
                                if (rawValue != null && rawValue.Contains(";"))
                                {
                                    // For "a; ;b" this yields items key__0 and key__2, because
                                    // blank parts are skipped but keep their index.
                                    var values = rawValue.Split(new[] { ';' });
                                    var listItems = new List<string>();
                                    
                                    for (int idx = 0; idx < values.Length; idx++)
                                    {
                                        var val = values[idx].Trim();
                                        if (!string.IsNullOrEmpty(val))
                                        {
                                            // The suffixed names keep the parameter names unique
                                            // so that each list item can be bound separately.
                                            var itemKey = $"{key}__{idx}";
                                            // Each item is typed with the chain key, not the item
                                            // key, so it resolves to the same property data type
                                            // as the whole value.
                                            var itemData = CreatePlaceholderData(key, val, request.TargetType, context.Vault);
                                            placeholderDataDict[itemKey] = itemData;
                                            listItems.Add($"[{itemKey}]");
                                        }
                                    }
                                    
                                    // Remove original key and replace with list
                                    placeholderDataDict.Remove(key);
                                    // The original key is removed because the expression no longer
                                    // refers to it once the list is substituted.
                                    processed = processed.Replace($"%{key}%", string.Join(", ", listItems));
                                }
                                else
                                {
                                    // Single value MSLU chain
                                    processed = processed.Replace($"%{key}%", $"[{key}]");
                                }
                            }
                            else
                            {
                                processed = processed.Replace($"%{key}%", $"[{key}]");
                            }
                        }
                        
                        result.ProcessedExpression = processed;

                        // Convert PlaceholderData to the parameter format NCalcEvaluator expects
                        // For multi-select lookups, pass List<Lookup> so it's converted to ILookups
                        var parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                        // The branches are checked in priority order, so lookups win over date,
                        // number and boolean, and anything unparsed is passed as text.
                        foreach (var kvp in placeholderDataDict)
                        {
                            var pd = kvp.Value;
                            // For multi-select lookups, pass the List<Lookup> directly
                            if (pd.Lookups != null && pd.Lookups.Count > 0)
                            {
                                parameters[kvp.Key] = pd.Lookups;
                                // The _raw entry carries the same lookup list under a second name
                                // for multi-select handling in the evaluator.
                                parameters[kvp.Key + "_raw"] = pd.Lookups; // For MSLU handling
                            }
                            else if (pd.Date.HasValue)
                            {
                                parameters[kvp.Key] = pd.Date.Value;
                            }
                            else if (pd.Number.HasValue)
                            {
                                parameters[kvp.Key] = pd.Number.Value;
                            }
                            else if (pd.Boolean.HasValue)
                            {
                                parameters[kvp.Key] = pd.Boolean.Value;
                            }
                            else
                            {
                                parameters[kvp.Key] = pd.Text ?? "";
                            }
                        }

                        // Evaluate using NCalcEvaluator
                        var parameterizedExpr = new ParameterizedExpression
                        {
                            Expression = processed,
                            Parameters = parameters
                        };
                        var evaluationResult = NCalcEvaluator.EvaluateParameterized(parameterizedExpr);

                        // A null evaluation result is reported as the literal string "null" rather
                        // than an empty value.
                        result.Result = evaluationResult?.ToString() ?? "null";
                        result.ResultType = evaluationResult?.GetType().Name ?? "null";
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a bad JSON payload or an invalid cast of the context,
                // ends up here, so the dashboard always receives a result object.
                result.Error = ex.Message;
            }

            // Update the dashboard with results
            clientOps.Directives.Add(new UpdateDashboardContent
            {
                Content = JsonConvert.SerializeObject(result)
            });
        }

        /// <summary>
        /// Find a variable value by matching the placeholder key.
        /// Handles various formats including chains.
        /// </summary>
        private static string FindVariableValue(string placeholderKey, Dictionary<string, object> variables)
        {
            // The first matching entry wins in dictionary enumeration order; an exact key match
            // and a reference match are tested per entry, not in two passes.
            foreach (var kvp in variables)
            {
                var varKey = kvp.Key?.Trim();
                if (string.IsNullOrEmpty(varKey))
                    continue;

                // Exact match
                if (string.Equals(varKey, placeholderKey, StringComparison.OrdinalIgnoreCase))
                {
                    // A variable that is present but null yields "", which is not null, so the key
                    // still gets placeholder data.
                    return kvp.Value?.ToString() ?? "";
                }

                // Try extracting the reference from the key and match against variable key
                var extractedRef = ExtractReference(placeholderKey);
                if (!string.IsNullOrEmpty(extractedRef) && 
                    string.Equals(varKey, extractedRef, StringComparison.OrdinalIgnoreCase))
                {
                    return kvp.Value?.ToString() ?? "";
                }
            }
            
            return null;
        }

        /// <summary>
        /// Extract the property reference from a placeholder key.
        /// Converts keys like "PROPERTY_0", "PROPERTY_{GUID}", "PROPERTY_AliasString" to their reference forms.
        /// </summary>
        private static string ExtractReference(string key)
        {
            if (key == null)
                return null;

            // For PROPERTY_{GUID} - return the GUID
            var guidMatch = Regex.Match(key, @"^PROPERTY_\{(.+)\}$", RegexOptions.IgnoreCase);
            if (guidMatch.Success)
                return guidMatch.Groups[1].Value;

            // For PROPERTY_{ID} or PROPERTY_{Alias} - return the ID or alias
            var idMatch = Regex.Match(key, @"^PROPERTY_(.+)$", RegexOptions.IgnoreCase);
            if (idMatch.Success)
                return idMatch.Groups[1].Value;

            // Return as-is
            return key;
        }
        
        /// <summary>
        /// Check if key is an MSLU chain key (L.XXX.PROPERTY_YYY.PROPERTY_ZZZ pattern).
        /// MSLU chain = contains .PROPERTY_ (chain to target property on related objects).
        /// These need special handling for ANY/IN operators with list passing.
        /// </summary>
        private static bool IsMsluChainKey(string key)
        {
            if (key == null)
                return false;
            
            // MSLU chain pattern: contains .PROPERTY_ (chain to target property)
            // L.0.PROPERTY_1.PROPERTY_2 -> contains .PROPERTY_ -> chain key
            // L.0.SERVICE_CODES -> no .PROPERTY_ in chain -> regular chain, not MSLU chain
            return key.IndexOf(".PROPERTY_", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Create PlaceholderData from raw test values.
        /// </summary>
        private static PlaceholderData CreatePlaceholderData(string key, string value, string targetType, Vault vault)
        {
            var data = new PlaceholderData
            {
                Text = value,
                PlaceholderKey = key
            };

            // Try to get actual data type from property definition
            var propertyDataType = ResolvePropertyDataType(key, vault);

            if (propertyDataType != null)
            {
                // We know the actual type - populate appropriately
                PopulatePlaceholderByDataType(data, value, propertyDataType.Value);
            }
            else if (!string.IsNullOrEmpty(targetType))
            {
                // Fallback to manual selection
                PopulatePlaceholderByTargetType(data, value, targetType);
            }
            else
            {
                // Auto-detect type from value
                TryAutoDetectType(data, value);
            }

            return data;
        }

        /// <summary>
        /// Resolve actual property data type from the placeholder key.
        /// Handles PROPERTY_{ID}, PROPERTY_{GUID}, PROPERTY_{Alias}, PROPERTY_Alias, and chain formats.
        /// </summary>
        private static MFDataType? ResolvePropertyDataType(string key, Vault vault)
        {
            if (vault == null)
                return null;

            try
            {
                // Extract just the property part (last segment of chain)
                var propertyPart = key;
                // The match is taken at the last ".PROPERTY_", so L.0.PROPERTY_1.PROPERTY_2
                // resolves PROPERTY_2.
                var lastDotIndex = key.LastIndexOf(".PROPERTY_", StringComparison.OrdinalIgnoreCase);
                if (lastDotIndex >= 0)
                {
                    propertyPart = key.Substring(lastDotIndex + 1); // Skip the dot
                }

                // Try PROPERTY_{ID}
                var idMatch = Regex.Match(propertyPart, @"^PROPERTY_(\d+)$", RegexOptions.IgnoreCase);
                // A purely numeric suffix is read as a property ID before the braced form is
                // tried.
                if (idMatch.Success && int.TryParse(idMatch.Groups[1].Value, out int propertyId))
                {
                    var propertyDef = vault.PropertyDefOperations.GetPropertyDef(propertyId);
                    return propertyDef.DataType;
                }

                // Try PROPERTY_{GUID}, PROPERTY_{Alias} and the unbraced PROPERTY_Alias
                var guidMatch = Regex.Match(propertyPart, @"^PROPERTY_(?:\{(?<ref>.+)\}|(?<ref>[^{}]+))$", RegexOptions.IgnoreCase);
                if (guidMatch.Success)
                {
                    var valueFromKey = guidMatch.Groups["ref"].Value;
                    int guidBasedId;
                    
                    // Content that is not a GUID, braced or not, is looked up as an alias.
                    if (StringExtensions.IsGUID(valueFromKey))
                    {
                        guidBasedId = vault.PropertyDefOperations.GetPropertyDefIDByGUID(valueFromKey);
                    }
                    else
                    {
                        guidBasedId = vault.PropertyDefOperations.GetPropertyDefIDByAlias(valueFromKey);
                    }
                    
                    // Only a positive ID counts as resolved, and any vault error in the try block
                    // yields null so the caller falls back to the target type.
                    if (guidBasedId > 0)
                    {
                        var propertyDef = vault.PropertyDefOperations.GetPropertyDef(guidBasedId);
                        return propertyDef.DataType;
                    }
                }
            }
            catch
            {
                // If we can't resolve, fall back to manual type selection
            }

            return null;
        }

        /// <summary>
        /// Populate placeholder data based on actual MFDataType.
        /// </summary>
        private static void PopulatePlaceholderByDataType(PlaceholderData data, string value, MFDataType dataType)
        {
            // A value that fails to parse leaves only Text set, so the placeholder is passed on as
            // a string.
            switch (dataType)
            {
                case MFDataType.MFDatatypeInteger:
                case MFDataType.MFDatatypeInteger64:
                case MFDataType.MFDatatypeFloating:
                    // Commas become dots before invariant parsing, so "1,5" reads as 1.5;
                    // thousands separators are not supported.
                    if (double.TryParse(value.Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out double number))
                    {
                        data.Number = number;
                    }
                    break;

                case MFDataType.MFDatatypeDate:
                case MFDataType.MFDatatypeTimestamp:
                    // Dates are parsed with the server's current culture.
                    if (DateTime.TryParse(value, out DateTime date))
                    {
                        data.Date = date;
                    }
                    break;

                case MFDataType.MFDatatypeBoolean:
                    if (bool.TryParse(value, out bool boolVal))
                    {
                        data.Boolean = boolVal;
                    }
                    break;

                case MFDataType.MFDatatypeLookup:
                    // Single selection lookup - EXACTLY one integer
                    if (int.TryParse(value, out int singleLookupId))
                    {
                        data.Lookups = new List<Lookup>
                        {
                            new LookupClass { Item = singleLookupId }
                        };
                    }
                    break;

                case MFDataType.MFDatatypeMultiSelectLookup:
                    // Multi-select lookup - multiple integers separated by delimiter
                    // Mark as multi-select to differentiate from single-value lookup
                    data.IsMultiSelectLookup = true;
                    var lookupValues = new List<Lookup>();
                    // Both ';' and ',' separate IDs here, and parts that are not integers are
                    // dropped silently.
                    var lookupParts = value.Split(new[] { ';', ',' });
                    foreach (var part in lookupParts)
                    {
                        if (int.TryParse(part.Trim(), out int mslId))
                        {
                            lookupValues.Add(new LookupClass { Item = mslId });
                        }
                    }
                    if (lookupValues.Count > 0)
                    {
                        data.Lookups = lookupValues;
                    }
                    break;

                    // Default: leave as text
            }
        }

        /// <summary>
        /// Populate placeholder data based on user-selected target type.
        /// </summary>
        private static void PopulatePlaceholderByTargetType(PlaceholderData data, string value, string targetType)
        {
            // A null target type falls to default, leaving the value as text.
            switch (targetType?.ToLowerInvariant())
            {
                case "integer":
                case "float":
                    if (double.TryParse(value.Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out double number))
                    {
                        data.Number = number;
                    }
                    break;

                case "date":
                    if (DateTime.TryParse(value, out DateTime date))
                    {
                        data.Date = date;
                    }
                    break;

                case "boolean":
                    if (bool.TryParse(value, out bool boolVal))
                    {
                        data.Boolean = boolVal;
                    }
                    break;

                case "lookup":
                    // Single selection
                    if (int.TryParse(value, out int singleLookupId))
                    {
                        data.Lookups = new List<Lookup>
                        {
                            new LookupClass { Item = singleLookupId }
                        };
                    }
                    break;

                case "mslu":
                    // Multi selection - mark as multi-select and parse list
                    data.IsMultiSelectLookup = true;
                    var mluValues = new List<Lookup>();
                    var mluParts = value.Split(new[] { ';', ',' });
                    foreach (var part in mluParts)
                    {
                        if (int.TryParse(part.Trim(), out int mluId))
                        {
                            mluValues.Add(new LookupClass { Item = mluId });
                        }
                    }
                    if (mluValues.Count > 0)
                    {
                        data.Lookups = mluValues;
                    }
                    break;

                default:
                    // Leave as text
                    break;
            }
        }

        /// <summary>
        /// Auto-detect value type from string content.
        /// </summary>
        private static void TryAutoDetectType(PlaceholderData data, string value)
        {
            // Try boolean first
            if (bool.TryParse(value, out bool boolVal))
            {
                data.Boolean = boolVal;
                return;
            }

            // Try number
            if (double.TryParse(value.Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out double number))
            {
                data.Number = number;
                return;
            }

            // Try date
            if (DateTime.TryParse(value, out DateTime date))
            {
                data.Date = date;
                return;
            }

            // Leave as text
        }
    }

    /// <summary>
    /// Request for evaluating an expression.
    /// </summary>
    public class EvaluateExpressionRequest
    {
        [JsonProperty("expression")]
        public string Expression { get; set; }

        [JsonProperty("variables")]
        public Dictionary<string, object> Variables { get; set; }

        [JsonProperty("targetType")]
        public string TargetType { get; set; }
    }

    /// <summary>
    /// Result of evaluating an expression.
    /// </summary>
    public class EvaluateExpressionResult
    {
        [JsonProperty("result")]
        public string Result { get; set; }

        [JsonProperty("resultType")]
        public string ResultType { get; set; }

        [JsonProperty("processedExpression")]
        public string ProcessedExpression { get; set; }

        [JsonProperty("error")]
        public string Error { get; set; }
    }
}
