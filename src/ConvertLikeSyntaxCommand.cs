using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using MFiles.VAF.Configuration;
using MFiles.VAF.Configuration.AdminConfigurations;
using MFiles.VAF.Configuration.Domain;
using MFiles.VAF.Configuration.Domain.ClientDirective;
using Newtonsoft.Json;

namespace ConsultingPropertyCalculator
{
    /// <summary>
    /// Upgrades a loaded configuration in place to the NCalc 5.x syntax, and saves and reloads it
    /// only when something changed.
    /// </summary>
    public class ConvertLikeSyntaxCommand
    {
        public const string CommandId = "__ConvertLikeSyntax";

        private static VaultApplication _app;

        public static CustomDomainCommand Create(VaultApplication app)
        {
            _app = app;
            return new CustomDomainCommand
            {
                ID = CommandId,
                DisplayName = "Upgrade from Official Property Calculator",
                HelpText = "Converts configurations from official M-Files Property Calculator to this version. Updates AND/OR/NOT to lowercase (NCalc 5.x requirement). LIKE wildcards (*) are converted automatically at runtime.",
                Locations = new List<MFiles.VAF.Configuration.Interfaces.Domain.ICommandLocation>(),
                Execute = ExecuteConversion
            };
        }

        // Rewrites a Foreach + Iteration Sum conditional (%parent.FOREACH%+%prop% optionally followed by %NEXT%)
        // into the aggregate form Sum(%parent.prop%).
        public static string ConvertForeachSumToAggregate(string expression)
        {
            if (string.IsNullOrEmpty(expression)) return expression;
            return ForeachSumPattern.Replace(expression, match =>
            {
                string parent = match.Groups[1].Value;
                string innerProp = match.Groups[2].Value;
                // Removes the surrounding % signs. For example, "%Amount%" becomes "Amount",
                // giving "Sum(%Order.Amount%)" for parent "Order".
                string propertyName = innerProp.Substring(1, innerProp.Length - 2);
                return $"Sum(%{parent}.{propertyName}%)";
            });
        }

        /// <summary>
        /// The closing %NEXT% is optional, so a match may end at the end of the string instead.
        /// IgnoreCase also accepts "foreach" and "next".
        /// </summary>
        private static readonly Regex ForeachSumPattern = new Regex(
            @"%([^%]+?)\.FOREACH%\+(%[^%]+?%)(?:%NEXT%|$)",
            RegexOptions.IgnoreCase);

        private static void ExecuteConversion(IConfigurationRequestContext context, ClientOperations clientOps)
        {
            try
            {
                var config = _app.CurrentConfiguration;
                if (config == null)
                {
                    clientOps.ShowMessage("Configuration not loaded.");
                    return;
                }

                // These counts decide whether to save at all. When all of them are zero or false,
                // nothing is written.
                int conversionCount = 0;
                int migratedRules = 0;

                // Convert class-level expressions
                if (config.Classes != null)
                {
                    foreach (var cls in config.Classes)
                    {
                        if (cls == null) continue;

                        // Convert properties recursively
                        if (cls.Properties != null)
                        {
                            conversionCount += ConvertPropertiesRecursive(cls.Properties, context.Vault);
                        }

                        // Convert error cases
                        if (cls.ErrorCases != null)
                        {
                            foreach (var errCase in cls.ErrorCases)
                            {
                                conversionCount += ConvertConditions(errCase?.Condition);
                            }
                        }

                        // Convert related objects to update
                        if (cls.ObjectsToUpdate != null)
                        {
                            foreach (var relObj in cls.ObjectsToUpdate)
                            {
                                conversionCount += ConvertConditions(relObj?.Condition);
                                conversionCount += ConvertConditions(relObj?.RelatedObject?.Condition);

                                // Rule migration: rules without an UpdateDelayMinutes value are converted once from the
                                // legacy UpdateImmediately toggle: false -> 30, true -> 0. An explicitly saved value
                                // (even 0) is never touched.
                                if (relObj != null && !relObj.UpdateDelayMinutes.HasValue)
                                {
                                    // Sets the value exactly once. After the field is saved,
                                    // HasValue keeps later runs from changing it, which keeps the
                                    // upgrade idempotent.
                                    relObj.UpdateDelayMinutes = relObj.UpdateImmediately ? 0 : 30;
                                    migratedRules++;
                                }
                            }
                        }
                    }
                }

                // Convert background operations
                if (config.BgOperations?.AutomaticObjectUpdates != null)
                {
                    foreach (var bgOp in config.BgOperations.AutomaticObjectUpdates)
                    {
                        conversionCount += ConvertConditions(bgOp?.FilteringConditions);
                    }
                }

                // Generate any missing rule keys at upgrade time.
                bool generatedRuleKeys = RuleKeyGenerator.GenerateMissingKeys(config.BgOperations?.AutomaticObjectUpdates);

                if (conversionCount > 0 || generatedRuleKeys || migratedRules > 0)
                {
                    // Strip logging defaults so existing logging configuration carries over.
                    // Exception: for the system admin (config UserLevel 4) the logging defaults are stripped instead.
                    var userLevel = SecurityAttribute.ResolveUserLevel(context);
                    var json = ConfigurationSerializer.Serialize(config);
                    json = userLevel == SecurityAttribute.UserLevel.System
                        ? LoggingSectionSerializer.StripLoggingDefaults(json)
                        : LoggingSectionSerializer.CarryOverLoggingSection(json, _app.ReadPersistedConfigurationText(context.Vault));
                    _app.SaveConfiguration(context, json, clientOps);

                    // Pass the saved configuration directly to admin client
                    var savedConfig = _app.CurrentConfiguration ?? config;
                    var savedJson = ConfigurationSerializer.Serialize(savedConfig);
                    savedJson = userLevel == SecurityAttribute.UserLevel.System
                        ? LoggingSectionSerializer.StripLoggingDefaults(savedJson)
                        : LoggingSectionSerializer.CarryOverLoggingSection(savedJson, json);
                    clientOps.LoadConfiguration(savedJson, null);

                    var messageParts = new List<string>();
                    if (conversionCount > 0)
                        messageParts.Add($"Converted {conversionCount} expression(s) to NCalc 5.x syntax");
                    if (generatedRuleKeys)
                        messageParts.Add("Generated missing rule keys");
                    if (migratedRules > 0)
                        messageParts.Add($"Migrated {migratedRules} related object rule(s) to update delay");
                    clientOps.ShowMessage($"Upgrade complete! {string.Join(". ", messageParts)}. Configuration saved.");

                    // Refresh dashboard to show saved values
                    clientOps.RefreshDashboard();
                }
                else
                {
                    clientOps.ShowMessage("No conversion needed - all expressions are already compatible and all rules have keys.");
                }
            }
            catch (Exception ex)
            {
                clientOps.ShowMessage("Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Walks nested Properties depth-first and returns the total number of changed expressions.
        /// </summary>
        private static int ConvertPropertiesRecursive(List<AutomaticValueProperty> properties, MFilesAPI.Vault vault)
        {
            if (properties == null) return 0;

            int count = 0;
            foreach (var prop in properties)
            {
                if (prop == null) continue;

                count += ConvertConditions(prop.Condition);
                count += ConvertCalculateExpressionValue(prop, vault);

                if (prop.FilteringRules?.Condition != null)
                {
                    count += ConvertConditions(prop.FilteringRules.Condition);
                }

                if (prop.ValuesFromMSLU?.ConditionsForListedObject != null)
                {
                    count += ConvertConditions(prop.ValuesFromMSLU.ConditionsForListedObject);
                }

                if (prop.History?.ConditionsForSourceVersion != null)
                {
                    count += ConvertConditions(prop.History.ConditionsForSourceVersion);
                }

                // Recursive call for sub-properties
                if (prop.Properties != null && prop.Properties.Count > 0)
                {
                    count += ConvertPropertiesRecursive(prop.Properties, vault);
                }
            }
            return count;
        }

        /// <summary>
        /// Convert a CalculateExpression's Expression to NCalc 5.x syntax, but ONLY when its target property
        /// is one whose expression was evaluated by the data table (see TargetWasEvaluatedByDataTable).
        /// Other targets are left untouched.
        /// </summary>
        private static int ConvertCalculateExpressionValue(AutomaticValueProperty prop, MFilesAPI.Vault vault)
        {
            if (prop == null || vault == null)
                return 0;

            // Conversion applies only to CalculateExpression values
            if (prop.DataType.GetValueOrDefault() != CalculationMode.CalculateExpression)
                return 0;

            if (string.IsNullOrEmpty(prop.Expression))
                return 0;

            // Gate: only convert when the target was evaluated by the data table.
            if (!TargetWasEvaluatedByDataTable(prop.SetValueTo, vault))
                return 0;

            string converted = ConvertExpression(prop.Expression);
            if (converted != prop.Expression)
            {
                prop.Expression = converted;
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// Determine from the target property's data type whether its expression was evaluated by the
        /// data table. Integer, Floating, Integer64 and Boolean targets are; other types are not.
        /// Fails safe (returns false) so an unresolvable target is never converted.
        /// </summary>
        private static bool TargetWasEvaluatedByDataTable(MFIdentifier setValueTo, MFilesAPI.Vault vault)
        {
            if (setValueTo == null || vault == null)
                return false;

            try
            {
                if (!setValueTo.IsResolved)
                    setValueTo.Resolve(vault, typeof(MFilesAPI.PropertyDef));

                if (!setValueTo.IsResolved || setValueTo.ID <= 0)
                    return false;

                var dataType = vault.PropertyDefOperations.GetPropertyDef(setValueTo.ID).DataType;

                if (dataType == MFilesAPI.MFDataType.MFDatatypeInteger
                    || dataType == MFilesAPI.MFDataType.MFDatatypeFloating
                    || dataType == MFilesAPI.MFDataType.MFDatatypeBoolean
                    || dataType == MFilesAPI.MFDataType.MFDatatypeInteger64)
                {
                    return true;
                }

                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Mutates the conditions in place and counts one for each field that actually changed. A
        /// rewritten ComparingToMainObject condition counts once.
        /// </summary>
        private static int ConvertConditions(List<ConditionsConfig> conditions)
        {
            if (conditions == null) return 0;

            int count = 0;
            foreach (var condition in conditions)
            {
                if (condition == null) continue;

                // Convert ComparingToMainObject to AdvancedConditions
                // The new version only supports RelatedObject conditions, so backward comparisons
                // must be converted to use the mainObject() function
                if (condition.ConditionType.GetValueOrDefault() == ConditionTypeEnum.ComparingToMainObject)
                {
                    // A comparison condition with both sides empty is left as it is and falls
                    // through to the ordinary field conversion.
                    if (!string.IsNullOrEmpty(condition.FromMainObject) || !string.IsNullOrEmpty(condition.FromRelatedObject))
                    {
                        var mainProp = condition.FromMainObject ?? "";
                        var op = condition.ComparingOptions ?? "=";
                        var relProp = condition.FromRelatedObject ?? "";

                        // Build expression: mainObject(prop)op relProp
                        var expression = $"mainObject({mainProp}){op}{relProp}";

                        // Convert the expression syntax (AND/OR/NOT)
                        expression = ConvertExpression(expression);

                        // Convert to AdvancedConditions
                        condition.ConditionType = ConditionTypeEnum.AdvancedConditions;
                        condition.AdvancedConditions = expression;
                        condition.FromMainObject = null;
                        condition.FromRelatedObject = null;
                        condition.ComparingOptions = null;
                        count++;
                        // The source fields are now null, so the checks below would have nothing
                        // to convert anyway.
                        continue;  // Already converted, skip the rest
                    }
                }

                // Convert AdvancedConditions (LIKE wildcards are auto-converted by NCalc 5.x preprocessing)
                if (!string.IsNullOrEmpty(condition.AdvancedConditions))
                {
                    var converted = ConvertExpression(condition.AdvancedConditions);
                    if (converted != condition.AdvancedConditions)
                    {
                        condition.AdvancedConditions = converted;
                        count++;
                    }
                }

                // Convert FromMainObject (LIKE wildcards are auto-converted, only syntax conversion needed)
                if (!string.IsNullOrEmpty(condition.FromMainObject))
                {
                    var converted = ConvertExpression(condition.FromMainObject);
                    if (converted != condition.FromMainObject)
                    {
                        condition.FromMainObject = converted;
                        count++;
                    }
                }

                // Convert FromRelatedObject
                if (!string.IsNullOrEmpty(condition.FromRelatedObject))
                {
                    var converted = ConvertExpression(condition.FromRelatedObject);
                    if (converted != condition.FromRelatedObject)
                    {
                        condition.FromRelatedObject = converted;
                        count++;
                    }
                }
            }

            return count;
        }

        /// <summary>
        /// Converts AND/OR/NOT syntax to lowercase (required by NCalc 5.x).
        /// The keyword conversion only processes text outside of quoted strings to avoid corrupting string literals.
        /// </summary>
        public static string ConvertExpression(string expression)
        {
            if (string.IsNullOrEmpty(expression))
                return expression;

            string result = expression;

            // Rewrite Foreach + Iteration Sum conditionals first so the rewrite sees the original expression text.
            result = ConvertForeachSumToAggregate(result);

            // Convert AND/OR/NOT syntax (whole words, case-insensitive with string literal protection)
            result = RegexReplaceOutsideStrings(result, @"\bAND\b", "and");
            result = RegexReplaceOutsideStrings(result, @"\bOR\b", "or");
            result = RegexReplaceOutsideStrings(result, @"\bNOT\b", "not");

            // Convert <> to !=
            result = ReplaceOutsideStrings(result, "<>", "!=");

            // Convert SQL LIKE syntax to LIKE() function
            // Pattern: (NOT\s+)?(\[?\w+\]?|'[^']*')\s+LIKE\s+('[^']+')
            result = Regex.Replace(
                result,
                @"(not\s+)?(\[?\w+\]?|'[^']*')\s+LIKE\s+('[^']+')",
                match => {
                    string notPart = match.Groups[1].Success ? "not " : "";
                    string leftOperand = match.Groups[2].Value;
                    string pattern = match.Groups[3].Value;
                    // For example, "Name LIKE 'A*'" becomes "LIKE(Name, 'A*')", and "not X LIKE
                    // 'b'" becomes "not LIKE(X, 'b')".
                    return $"{notPart}LIKE({leftOperand}, {pattern})";
                },
                RegexOptions.IgnoreCase
            );

            return result;
        }

        /// <summary>
        /// Replaces a string pattern only when not inside quoted strings.
        /// Preserves the content of single and double quoted strings.
        /// </summary>
        private static string ReplaceOutsideStrings(string expression, string oldValue, string newValue)
        {
            // Walk the expression, tracking whether we are inside a quoted string
            var sb = new StringBuilder();
            bool insideQuote = false;
            char quoteChar = '\0';

            // A quote of the other kind inside a string is copied as plain text. There is no
            // escape handling, so a doubled quote closes the string and opens a new one.
            for (int i = 0; i < expression.Length; i++)
            {
                char currentChar = expression[i];

                // Opening quote
                if (!insideQuote && (currentChar == '\'' || currentChar == '"'))
                {
                    insideQuote = true;
                    quoteChar = currentChar;
                    sb.Append(currentChar);
                    continue;
                }

                if (insideQuote && currentChar == quoteChar)
                {
                    // Closing quote
                    insideQuote = false;
                    sb.Append(currentChar);
                }
                else if (!insideQuote && i <= expression.Length - oldValue.Length &&
                    expression.Substring(i, oldValue.Length) == oldValue)
                {
                    // Outside quotes and current position starts with old value
                    sb.Append(newValue);
                    // Skips past the matched token. For example, with "<>" at i=3, i becomes 4 and
                    // the loop moves to 5.
                    i += oldValue.Length - 1; // -1 because loop will increment
                }
                else
                {
                    sb.Append(currentChar);
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Applies a regex replacement pattern only outside of quoted strings.
        /// Preserves the content of single and double quoted strings.
        /// </summary>
        private static string RegexReplaceOutsideStrings(string expression, string pattern, string replacement)
        {
            // Cuts the text at quote boundaries and runs the regex only on the parts outside
            // quotes. \b matches therefore cannot cross a literal.
            var sb = new StringBuilder();
            bool insideSingleQuote = false;
            bool insideDoubleQuote = false;
            int lastProcessedIndex = 0;

            for (int i = 0; i < expression.Length; i++)
            {
                char currentChar = expression[i];

                // Track quote state
                if (!insideSingleQuote && !insideDoubleQuote)
                {
                    if (currentChar == '\'' || currentChar == '"')
                    {
                        // Process text before the quote using regex
                        string segment = expression.Substring(lastProcessedIndex, i - lastProcessedIndex);
                        // The segment ends just before the opening quote, and the quote itself is
                        // copied later together with the literal.
                        sb.Append(Regex.Replace(segment, pattern, replacement, RegexOptions.IgnoreCase));

                        insideSingleQuote = currentChar == '\'';
                        insideDoubleQuote = currentChar == '"';
                        lastProcessedIndex = i;
                    }
                }
                else
                {
                    // Check for closing quote
                    if ((insideSingleQuote && currentChar == '\'') ||
                        (insideDoubleQuote && currentChar == '"'))
                    {
                        // Append the quoted content as-is
                        sb.Append(expression.Substring(lastProcessedIndex, i - lastProcessedIndex + 1));
                        insideSingleQuote = false;
                        insideDoubleQuote = false;
                        lastProcessedIndex = i + 1;
                    }
                }
            }

            // Process any remaining text outside quotes
            if (lastProcessedIndex < expression.Length)
            {
                string remaining = expression.Substring(lastProcessedIndex);
                if (!insideSingleQuote && !insideDoubleQuote)
                {
                    sb.Append(Regex.Replace(remaining, pattern, replacement, RegexOptions.IgnoreCase));
                }
                else
                {
                    // An unterminated quote runs to the end of the string, and that rest is copied
                    // without conversion.
                    sb.Append(remaining);
                }
            }

            return sb.ToString();
        }
    }
}
