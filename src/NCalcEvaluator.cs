/*
 * Evaluates NCalc expressions, either built from object placeholders or as plain calculations and
 * conditions. Placeholder resolution and typed values are handed to NCalcPlaceholderResolver.
 * Every evaluation here runs through EvaluateParameterized, which rewrites LIKE wildcards, builds
 * an uncached NCalc Expression, registers the custom functions and answers parameter lookups from
 * a case-insensitive copy of the supplied parameters. EvaluateCondition turns any result into a
 * bool, and ExtractPlaceholderKeys lists the distinct %key% names in a string. Evaluation failures
 * are logged as warnings and rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using MFiles.VAF.Common;
using MFiles.VAF.Configuration.Logging;
using NCalc;

namespace ConsultingPropertyCalculator
{
    public static class NCalcEvaluator
    {
        [PlaceholderDocumentation("Creates a parameterized NCalc expression from an MFiles object and expression. Resolves placeholders to indexed parameters (@P0, @P1, etc.) and removes them from the expression. Use this for property-based rules where you want to evaluate only the expression portion separately.", "Object, Expression, and Optionally Main Object")]
        public static ParameterizedExpression CreateParameterizedExpression(
            ObjVerEx obj,
            string expression,
            ObjVerEx mainObj = null)
        {
            return NCalcPlaceholderResolver.CreateParameterizedExpression(obj, expression, mainObj);
        }

        [PlaceholderDocumentation("Evaluates an NCalc expression that may contain parameterized placeholders (e.g., @P0, @P1). Use this when you have an expression that references parameters and you want to evaluate it with the provided parameter values.", "Parameterized Expression with Parameters")]
        public static object EvaluateParameterized(ParameterizedExpression paramExpr)
        {
            // A null wrapper or a blank expression yields null without touching NCalc.
            if (paramExpr == null || string.IsNullOrWhiteSpace(paramExpr.Expression))
                return null;

            try
            {
                var processedExpression = PreProcessExpression(paramExpr.Expression);
                
                // NoCache makes NCalc parse this text afresh instead of reusing a cached parse.
                var expr = new Expression(processedExpression, ExpressionOptions.NoCache, null);
                // Copying into an OrdinalIgnoreCase dictionary lets @p0 and @P0 resolve to the
                // same value, and the caller's dictionary is never written to.
                var variables = new Dictionary<string, object>(paramExpr.Parameters, StringComparer.OrdinalIgnoreCase);

                // Register custom functions
                NCalcCustomFunctions.RegisterCustomFunctions(expr, variables);

                // Set parameters for NCalc expressions
                expr.EvaluateParameter += (name, args) =>
                {
                    // Unknown names leave args.Result unset, so NCalc's own handling of an
                    // undefined parameter applies.
                    if (variables.TryGetValue(name, out var value))
                    {
                        args.Result = value;
                    }
                };

                return expr.Evaluate();
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, $"Failed to evaluate parameterized expression: {paramExpr.Expression}");
                // The bare throw keeps the original exception and stack trace for the caller after
                // the warning is logged.
                throw;
            }
        }

        [PlaceholderDocumentation("Evaluates a simple NCalc expression without placeholders or resolver functions. Use this for pure calculations like '5 + 3' or condition checks that don't require MFiles values.", "Mathematical or Logical Expression")]
        public static object EvaluateExpression(string expression)
        {
            // Blank input returns null here, the same result EvaluateParameterized would give.
            if (string.IsNullOrWhiteSpace(expression)) return null;

            // Direct NCalc evaluation without placeholders or parameters
            var paramExpr = new ParameterizedExpression
            {
                Expression = expression,
                Parameters = new Dictionary<string, object>()
            };

            // An empty parameter set means any @name in the text is resolved only by the custom
            // functions, if at all.
            return EvaluateParameterized(paramExpr);
        }

        [PlaceholderDocumentation("Extracts all username property placeholder keys from an expression. Use this to identify which username properties are referenced in a condition or evaluation rule.", "Expression String")]
        public static List<string> ExtractPlaceholderKeys(string expression)
        {
            var keys = new List<string>();
            if (string.IsNullOrEmpty(expression)) return keys;

            // Matches are taken left to right without overlap, so "%Name% or %name% and %Id%"
            // gives Name and Id, while in "5% and %Key%" the span " and " becomes the key.
            var matches = Regex.Matches(expression, @"%([^%]+)%", RegexOptions.IgnoreCase);
            foreach (Match match in matches)
            {
                var key = match.Groups[1].Value;
                // Duplicates are compared case-insensitively and the first spelling seen is the
                // one kept.
                if (!keys.Any(k => string.Equals(k, key, StringComparison.OrdinalIgnoreCase)))
                {
                    keys.Add(key);
                }
            }

            return keys;
        }

        [PlaceholderDocumentation("Evaluates a property condition expression and returns a boolean result. Use this for determining if a property should be included based on metadata values or other criteria.", "NCalc Condition Expression")]
        public static bool EvaluateCondition(string expression)
        {
            // A blank condition counts as false.
            if (string.IsNullOrWhiteSpace(expression)) return false;

            var result = EvaluateParameterized(new ParameterizedExpression
            {
                Expression = expression,
                Parameters = new Dictionary<string, object>()
            });
            // Non-bool results are compared as lower-case text, so "True", "YES" or the integer 1
            // give true, while 0, 2 or "no" give false.
            if (result is bool b) return b;
            if (result != null)
            {
                var str = result.ToString().ToLowerInvariant();
                return str == "true" || str == "1" || str == "yes";
            }
            // A null result also counts as false.
            return false;
        }

        internal static object GetTypedValue(ObjVerEx obj, string placeholder, string expandedText)
        {
            return NCalcPlaceholderResolver.GetTypedValue(obj, placeholder, expandedText);
        }

        private static string PreProcessExpression(string expression)
        {
            return ConvertLikeWildcards(expression);
        }

        /// <summary>
        /// Rewrites wildcards inside quoted LIKE patterns: LIKE([Name], 'A*b?') becomes
        /// LIKE([Name], 'A%b_'), and Name LIKE 'x*' becomes Name LIKE 'x%'. The function form is
        /// handled first, and the second pattern needs whitespace after LIKE, so the parenthesised
        /// form is not matched twice.
        /// </summary>
        private static string ConvertLikeWildcards(string expression)
        {
            var original = expression;
            
            // Convert value patterns in LIKE(field, 'pattern'): * → %, ? → _
            expression = Regex.Replace(expression, @"LIKE\s*\(\s*[^,]+,\s*('[^']*')\s*\)", match =>
            {
                // Format1: LIKE([Field], 'pattern')
                var fullMatch = match.Value;
                var pattern = match.Groups[1].Value;
                var converted = pattern.Replace("*", "%").Replace("?", "_");
                Logger.Debug($"[LIKE Wildcard] Format1 match: '{fullMatch}' pattern: '{pattern}' -> '{converted}'");
                // The quoted pattern text is swapped inside the whole match, so the field part is
                // kept as it was.
                return fullMatch.Replace(pattern, converted);
            }, RegexOptions.IgnoreCase);
            
            // Convert value patterns in LIKE without parens: LIKE 'pattern'
            expression = Regex.Replace(expression, @"\bLIKE\s+('[^']*')", match =>
            {
                var fullMatch = match.Value;
                var pattern = match.Groups[1].Value;
                var converted = pattern.Replace("*", "%").Replace("?", "_");
                Logger.Debug($"[LIKE Wildcard] Format2 match: '{fullMatch}' pattern: '{pattern}' -> '{converted}'");
                return fullMatch.Replace(pattern, converted);
            }, RegexOptions.IgnoreCase);
            
            Logger.Debug($"[LIKE Wildcard] Input: '{original}' -> Output: '{expression}'");
            return expression;
        }

        /// <summary>
        /// Shared by all methods, including the debug traces of the LIKE rewrite.
        /// </summary>
        private static readonly ILogger Logger = PcLog.GetLogger(typeof(NCalcEvaluator));
    }
}
