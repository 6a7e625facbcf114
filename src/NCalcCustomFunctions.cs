/*
 * Extends an NCalc expression with M-Files–aware functions by attaching one EvaluateFunction
 * handler. The handler lower-cases the called name and passes the call to evaluators for
 * variables, lookups, strings, regular expressions, null checks, dates, conditionals, aggregates,
 * files, GUIDs and object links. Arguments are evaluated lazily through a per-call accessor that
 * yields null past the supplied count, so each evaluator decides which arguments run and how
 * often. The caller's variables dictionary is the shared state: store and let write into it, and
 * the file, lookup-version, GUID and link evaluators read context objects from the reserved keys
 * declared here. RegisterCustomFunctions must run before the expression is evaluated, and those
 * keys must be filled before a function that depends on them is called. Many evaluators return
 * empty text, zero, false or null when arguments are missing or unusable.
 */
using MFiles.VAF.Common;
using NCalc;
using NCalc.Handlers;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace ConsultingPropertyCalculator
{
    /// <summary>
    /// Holds no state besides the logger; all per-evaluation state lives in the variables
    /// dictionary given to RegisterCustomFunctions.
    /// </summary>
    internal static class NCalcCustomFunctions
    {
        // Repeated function and unit names; promoted per Sonar S1192.
        private const string FuncLookupCount = "lookupcount";
        /// <summary>
        /// Month, minute and second serve both as function names for date parts and as unit names
        /// in dateadd and datediff, so one constant serves both sets of switch labels.
        /// </summary>
        private const string UnitMonth = "month";
        private const string UnitMinute = "minute";
        private const string UnitSecond = "second";

        // Keys under which the evaluation context is stored in the variables dictionary.
        internal const string FileContextKey = "__files";
        /// <summary>
        /// objectguid and objectguids return the value under this key only when it is a string; a
        /// value of any other type gives null.
        /// </summary>
        internal const string ObjectGuidContextKey = "__objguid";
        /// <summary>
        /// Expected to hold an ObjVerEx: objectlink builds its link from it, and lookupversion(s)
        /// reads its ObjVer for the zero-argument form and its Vault to resolve latest versions.
        /// </summary>
        internal const string ObjectContextKey = "__objctx";

        /// <summary>
        /// Registers C#-backed implementations for NCalc functions that cannot be expressed natively.
        /// Parameters are evaluated on demand by index through args.Parameters.Evaluate(index).
        /// </summary>
        internal static void RegisterCustomFunctions(
            Expression expr,
            Dictionary<string, object> variables)
        {
            // Every NCalc function call passes through here; a name not matched by the switch
            // leaves args.Result untouched.
            expr.EvaluateFunction += (name, args) =>
            {
                // Parameters can be null for a call with no arguments, so the count falls back to
                // zero.
                var paramCount = args.Parameters?.Count ?? 0;
                // Each GetParam call re-evaluates the argument expression, so a helper that reads
                // one index twice runs it twice. An index at or past the count yields null instead
                // of throwing, which lets helpers probe optional arguments freely.
                Func<int, object> GetParam = i => i < paramCount ? args.Parameters.Evaluate(i) : null;
                // Lower-casing makes function names case-insensitive, so DateAdd, dateadd and
                // DATEADD reach the same case; for that reason every label below is lower case.
                name = name.ToLowerInvariant();

                switch (name)
                {
                    // These three read and write the shared variables dictionary, which is passed
                    // on for that reason.
                    case "store":
                    case "get":
                    case "let":
                        EvalVariableFunction(name, args, paramCount, GetParam, variables);
                        break;

                    case "lookupid":
                    case "lookupids":
                    case "lookupname":
                    case "lookupnames":
                    case FuncLookupCount:
                    case "lookupunion":
                    case "lookupcontains":
                    case "lookupbyexternalid":
                    case "lookupbyname":
                    case "lookupexcept":
                        EvalLookupFunction(name, args, paramCount, GetParam);
                        break;

                    // Version functions take the variables dictionary to reach the bound ObjVerEx
                    // and its vault.
                    case "lookupversions":
                    case "lookupversion":
                        EvalLookupVersionFunction(name, args, paramCount, GetParam, variables);
                        break;

                    case "mainobject":
                        args.Result = GetParam(0); // Returns the argument as-is
                        break;

                    case "contains":
                    case "endswith":
                    case "like":
                    case "startswith":
                    case "regexescape":
                    case "regexismatch":
                    case "regexreplace":
                    case "regexmatches":
                    case "regexmatch":
                    case "regexmatchgroup":
                    case "length":
                    case "substring":
                    case "escape":
                    case "concat":
                    case "replace":
                    case "tolower":
                    case "toupper":
                    case "trim":
                    case "padleft":
                    case "padright":
                        EvalStringFunction(name, args, paramCount, GetParam);
                        break;

                    case "isnull":
                    case "ifnull":
                    case "coalesce":
                    case "isnullorempty":
                        EvalNullFunction(name, args, paramCount, GetParam);
                        break;

                    case "now":
                    case "today":
                    case "dateadd":
                    case "datediff":
                    case "day":
                    case UnitMonth:
                    case "year":
                    case "hour":
                    case UnitMinute:
                    case UnitSecond:
                    case "weekday":
                    case "parsedate":
                    case "formatdate":
                        EvalDateFunction(name, args, paramCount, GetParam);
                        break;

                    case "tonumber":
                        args.Result = ToDouble(GetParam(0));
                        break;

                    case "tostring":
                        // A missing or null argument gives empty text. Formattable values take an
                        // optional format and culture name, e.g. tostring(3.5, 'F2', 'de-DE')
                        // gives "3,50", while tostring(3.5, 'F2') uses the invariant culture and
                        // gives "3.50".
                        var toStringVal = paramCount >= 1 ? GetParam(0) : null;
                        if (toStringVal == null)
                            args.Result = "";
                        else if (toStringVal is IFormattable fmt)
                        {
                            var formatStr = paramCount >= 2 ? GetParam(1)?.ToString() : null;
                            // A blank or unknown culture name falls back to the invariant culture
                            // instead of throwing.
                            var culture = paramCount >= 3 ? GetCultureOrInvariant(GetParam(2)?.ToString()) : CultureInfo.InvariantCulture;
                            // A null format gives the type's general format, so tostring(2.50)
                            // gives "2.5".
                            args.Result = fmt.ToString(formatStr, culture);
                        }
                        else
                            args.Result = toStringVal.ToString();
                        break;

                    case "switch":
                    case "iif":
                        EvalConditionalFunction(name, args, paramCount, GetParam);
                        break;

                    case "mod":
                        if (paramCount >= 2)
                            args.Result = Convert.ToDouble(GetParam(0)) % Convert.ToDouble(GetParam(1));
                        break;

                    case "sum":
                    case "avg":
                    case "listcount":
                    case "listmin":
                    case "listmax":
                        EvalAggregateFunction(name, args, paramCount, GetParam);
                        break;

                    // File functions take an optional FileInfoList as their last argument and
                    // otherwise read one from the variables dictionary.
                    case "filename":
                    case "filelink":
                    case "filecount":
                    case "filenames":
                    case "filelinks":
                    case "fileweblink":
                    case "fileextensions":
                    case "fileweblinks":
                    case "fileid":
                    case "fileext":
                    case "fileids":
                        EvalFileFunction(name, args, paramCount, GetParam, variables);
                        break;

                    // These accept an explicit list as the last argument and otherwise fall back
                    // to the bound object stored in the variables dictionary.
                    case "objectguid":
                    case "objectguids":
                        EvalObjectGuidFunction(name, args, paramCount, GetParam, variables);
                        break;

                    case "objectlink":
                    case "objectlinks":
                        EvalObjectLinkFunction(name, args, paramCount, GetParam, variables);
                        break;
                }
            };
        }

        /// <summary>
        /// store(key, value) writes and returns value, get(key) reads, and let(key, value, body)
        /// writes and then evaluates body. Keys share the dictionary with the reserved context
        /// entries, so storing under one of those keys replaces that context for later calls.
        /// </summary>
        private static void EvalVariableFunction(
            string name,
            FunctionEventArgs args,
            int paramCount,
            Func<int, object> GetParam,
            Dictionary<string, object> variables)
        {
            switch (name)
            {
                case "store":
                    if (paramCount >= 2)
                    {
                        string key = GetParam(0)?.ToString();
                        object val = GetParam(1);
                        if (!string.IsNullOrEmpty(key))
                            variables[key] = val;
                        // The value is returned even when the key is null or empty and nothing is
                        // stored, so store can wrap an expression inline.
                        args.Result = val;
                    }
                    break;
                case "get":
                    if (paramCount >= 1)
                    {
                        string key = GetParam(0)?.ToString();
                        // A key that is absent leaves the result unset instead of raising an
                        // error.
                        if (!string.IsNullOrEmpty(key) && variables.TryGetValue(key, out var val))
                            args.Result = val;
                    }
                    break;
                // let stores first and only then evaluates the body, so get(key) inside the body
                // sees the new value; let('x', 5, get('x') * 2) gives 10.
                default: // "let"
                    if (paramCount >= 3)
                    {
                        string key = GetParam(0)?.ToString();
                        object val = GetParam(1);
                        if (!string.IsNullOrEmpty(key))
                            variables[key] = val;
                        args.Result = GetParam(2);
                    }
                    break;
            }
        }

        /// <summary>
        /// Constructors and set operations take their own paths. The remaining names, lookupid,
        /// lookupids, lookupname, lookupnames and lookupcount, read from a lookup value through
        /// EvalLookupAccessor.
        /// </summary>
        private static void EvalLookupFunction(
            string name,
            FunctionEventArgs args,
            int paramCount,
            Func<int, object> GetParam)
        {
            switch (name)
            {
                case "lookupcontains":
                    EvalLookupContains(args, paramCount, GetParam);
                    break;
                case "lookupbyexternalid":
                    var externalId = paramCount >= 1 ? GetParam(0)?.ToString() : null;
                    // A null or empty identifier gives null instead of a LookupByExternalId with
                    // no value.
                    args.Result = string.IsNullOrEmpty(externalId) ? null : new LookupByExternalId(externalId);
                    break;
                case "lookupbyname":
                    var lookupName = paramCount >= 1 ? GetParam(0)?.ToString() : null;
                    args.Result = string.IsNullOrEmpty(lookupName) ? null : new LookupByName(lookupName);
                    break;
                case "lookupunion":
                    EvalLookupSetOperation(args, paramCount, GetParam, union: true);
                    break;
                case "lookupexcept":
                    EvalLookupSetOperation(args, paramCount, GetParam, union: false);
                    break;
                default:
                    EvalLookupAccessor(name, args, paramCount, GetParam);
                    break;
            }
        }

        /// <summary>
        /// Compares by Item only. The needle may be an int, a Lookup or text parsed as an integer;
        /// text that does not parse leaves searchId at 0. For example lookupcontains of a list
        /// holding items 4 and 9 with '9' is true, while a collection of any type not matched below
        /// is false.
        /// </summary>
        private static void EvalLookupContains(FunctionEventArgs args, int paramCount, Func<int, object> GetParam)
        {
            if (paramCount < 2) { args.Result = false; return; }
            object collection = GetParam(0);
            object needle = GetParam(1);

            int searchId = 0;
            if (needle is int ni)
                searchId = ni;
            else if (needle is MFilesAPI.Lookup nLk)
                searchId = nLk.Item;
            else
                int.TryParse(needle?.ToString(), out searchId);

            args.Result = collection switch
            {
                MFilesAPI.Lookup lk => lk.Item == searchId,
                ComparableLookupList clList => clList.Lookups.Any(l => l.Item == searchId),
                List<MFilesAPI.Lookup> list => list.Any(l => l.Item == searchId),
                _ => false
            };
        }

        /// <summary>
        /// Both operations compare lookups by Item. Union accepts any number of arguments and keeps
        /// the first lookup seen for each Item, so union of [1,2] and [2,3] holds items 1, 2 and 3.
        /// Except removes from the first argument every Item found in the second and keeps the
        /// first argument's order, so except of [1,2,3] and [2] gives 1 and 3.
        /// </summary>
        private static void EvalLookupSetOperation(FunctionEventArgs args, int paramCount, Func<int, object> GetParam, bool union)
        {
            if (union)
            {
                var combined = new Dictionary<int, MFilesAPI.Lookup>();
                for (int i = 0; i < paramCount; i++)
                    foreach (var lk in ExtractLookups(GetParam(i)).Where(l => !combined.ContainsKey(l.Item)))
                        combined[lk.Item] = lk;
                args.Result = new ComparableLookupList(combined.Values.ToList());
            }
            else
            {
                // Fewer than two arguments give an empty list, not the first argument unchanged.
                if (paramCount >= 2)
                {
                    var all = ExtractLookups(GetParam(0));
                    var excludeIds = new HashSet<int>(ExtractLookups(GetParam(1)).Select(l => l.Item));
                    args.Result = new ComparableLookupList(all.Where(l => !excludeIds.Contains(l.Item)).ToList());
                }
                else
                    args.Result = new ComparableLookupList(new List<MFilesAPI.Lookup>());
            }
        }

        /// <summary>
        /// With no argument, lookupcount gives 0, the plural names ending in s give empty text and
        /// the singular names give null. Otherwise the first argument is normalized by
        /// ExtractLookups. Singular forms read the first lookup and plural forms join every Item or
        /// display value with a comma and space, e.g. "4, 9"; text input yields an empty list, so
        /// lookupid('12') is null.
        /// </summary>
        private static void EvalLookupAccessor(string name, FunctionEventArgs args, int paramCount, Func<int, object> GetParam)
        {
            if (paramCount < 1)
            {
                args.Result = name == FuncLookupCount ? 0 : (name.EndsWith("s") ? (object)"" : null);
                return;
            }

            var lookups = ExtractLookups(GetParam(0));
            switch (name)
            {
                case "lookupid":
                    args.Result = lookups.Count > 0 ? (object)lookups[0].Item : null;
                    break;
                case "lookupids":
                    args.Result = string.Join(", ", lookups.Select(l => l.Item));
                    break;
                case "lookupname":
                    args.Result = lookups.Count > 0 ? lookups[0].DisplayValue : null;
                    break;
                case "lookupnames":
                    args.Result = string.Join(", ", lookups.Select(l => l.DisplayValue));
                    break;
                case FuncLookupCount:
                    args.Result = lookups.Count;
                    break;
            }
        }

        /// <summary>
        /// lookupversion and lookupversions behave the same. With no arguments they pin the bound
        /// object's own ObjVer. Otherwise each lookup from the first argument is pinned to the
        /// explicit version in the second argument, or to the latest version resolved through the
        /// bound object's vault.
        /// </summary>
        private static void EvalLookupVersionFunction(
            string name,
            FunctionEventArgs args,
            int paramCount,
            Func<int, object> GetParam,
            Dictionary<string, object> variables)
        {
            // A missing entry, or a value that is not an ObjVerEx, leaves objVer null, which
            // disables both the zero-argument form and vault resolution.
            var objVer = variables.TryGetValue(ObjectContextKey, out var ctx) ? ctx as MFiles.VAF.Common.ObjVerEx : null;

            if (paramCount == 0)
            {
                // No object bound => null; otherwise a lookup pinned to the current object's version.
                args.Result = objVer?.ObjVer != null
                    ? MakeVersionSpecificLookup(objVer.ObjVer.ID, objVer.ObjVer.Type, objVer.ObjVer.Version)
                    : null;
                return;
            }

            // 2-param overload: lookupVersions(lookups, version) — pin lookups to a chosen explicit version number.
            int? explicitVersion = null;
            if (paramCount >= 2)
            {
                var versionParam = GetParam(1);
                // The version may be an int or integer text in invariant format; anything else
                // leaves explicitVersion null, and the code falls back to latest-version
                // resolution.
                if (versionParam is int versionInt) explicitVersion = versionInt;
                else if (versionParam != null && int.TryParse(versionParam.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var versionParsed)) explicitVersion = versionParsed;
            }

            // Without an explicit version, each lookup is pinned to the latest version of the referenced object.
            var lookups = ExtractLookups(GetParam(0));
            var resolved = new List<MFilesAPI.Lookup>();
            foreach (var lk in lookups)
            {
                int ver = explicitVersion ?? ResolveCurrentVersion(objVer?.Vault, lk);
                // Lookups whose version comes out at zero or below are dropped, so an explicit
                // version of 0 removes every lookup and the result becomes null.
                if (ver > 0)
                    resolved.Add(MakeVersionSpecificLookup(lk.Item, lk.ObjectType, ver));
            }

            // A single lookup for one result, a list for several.
            args.Result = resolved.Count == 0 ? null : resolved.Count == 1 ? resolved[0] : (object)resolved;
        }

        /// <summary>
        /// Builds a new LookupClass that carries only item, object type and version; fields such as
        /// DisplayValue are not taken from the source lookup.
        /// </summary>
        private static MFilesAPI.Lookup MakeVersionSpecificLookup(int item, int objectType, int version)
        {
            return new MFilesAPI.LookupClass
            {
                Item = item,
                ObjectType = objectType,
                Version = version
            };
        }

        /// <summary>
        /// Returns the lookup's own version when no vault is available or when the vault call
        /// throws. A failure is logged as a warning instead of aborting the expression.
        /// </summary>
        private static int ResolveCurrentVersion(MFilesAPI.Vault vault, MFilesAPI.Lookup lookup)
        {
            if (vault == null)
                return lookup.Version;

            try
            {
                var objId = new MFilesAPI.ObjID();
                // SetIDs takes the object type first and the item ID second.
                objId.SetIDs(lookup.ObjectType, lookup.Item);
                var objVer = vault.ObjectOperations.GetLatestObjVer(objId, false, false);
                return objVer.Version;
            }
            catch (Exception ex)
            {
                Logger.Warn($"Failed to resolve current version for object {lookup.ObjectType}/{lookup.Item}: {ex.Message}");
                return lookup.Version;
            }
        }

        /// <summary>
        /// Splits string functions into pattern matching, regular expressions and plain text
        /// transforms; any name not listed in the first two groups goes to EvalTextTransform.
        /// </summary>
        private static void EvalStringFunction(
            string name,
            FunctionEventArgs args,
            int paramCount,
            Func<int, object> GetParam)
        {
            switch (name)
            {
                case "like":
                case "contains":
                case "endswith":
                case "startswith":
                    EvalStringMatchFunction(name, args, paramCount, GetParam);
                    break;
                case "regexmatch":
                case "regexismatch":
                case "regexreplace":
                case "regexmatches":
                case "regexmatchgroup":
                case "regexescape":
                    EvalRegexFunction(name, args, paramCount, GetParam);
                    break;
                default:
                    EvalTextTransform(name, args, paramCount, GetParam);
                    break;
            }
        }

        /// <summary>
        /// Each argument is turned into text with ToString and null counts as empty text, so
        /// numbers and dates are accepted wherever text is expected.
        /// </summary>
        private static void EvalTextTransform(string name, FunctionEventArgs args, int paramCount, Func<int, object> GetParam)
        {
            switch (name)
            {
                case "length":
                    // The length of a missing or null argument is 0.
                    args.Result = paramCount >= 1 ? (GetParam(0)?.ToString() ?? "").Length : 0;
                    break;
                case "substring":
                    if (paramCount >= 2)
                    {
                        var substr = GetParam(0)?.ToString() ?? "";
                        // The start index comes from Convert.ToInt32. A start at or past the end
                        // gives empty text, and the length is clipped to what remains, so
                        // substring('abcdef', 2, 10) gives "cdef". A negative start or length
                        // reaches String.Substring, which throws ArgumentOutOfRangeException.
                        var startIdx = Convert.ToInt32(GetParam(1));
                        if (startIdx >= substr.Length) { args.Result = ""; break; }
                        args.Result = paramCount >= 3
                            ? substr.Substring(startIdx, Math.Min(Convert.ToInt32(GetParam(2)), substr.Length - startIdx))
                            : substr.Substring(startIdx);
                    }
                    else args.Result = "";
                    break;
                case "replace":
                    // The replacement is ordinal and case-sensitive and covers every occurrence.
                    // With fewer than three arguments the first argument is returned as text.
                    args.Result = paramCount >= 3
                        ? (GetParam(0)?.ToString() ?? "").Replace(GetParam(1)?.ToString() ?? "", GetParam(2)?.ToString() ?? "")
                        : (GetParam(0)?.ToString() ?? "");
                    break;
                case "tolower":
                    args.Result = paramCount >= 1 ? (GetParam(0)?.ToString() ?? "").ToLowerInvariant() : "";
                    break;
                case "toupper":
                    args.Result = paramCount >= 1 ? (GetParam(0)?.ToString() ?? "").ToUpperInvariant() : "";
                    break;
                case "trim":
                    args.Result = paramCount >= 1 ? (GetParam(0)?.ToString() ?? "").Trim() : "";
                    break;
                case "escape":
                    // Each single quote is doubled, so O'Neil becomes O''Neil.
                    args.Result = paramCount >= 1 ? (GetParam(0)?.ToString() ?? "").Replace("'", "''") : "";
                    break;
                case "concat":
                    // Joins every argument with no separator, and nulls add nothing, so
                    // concat('a', null, 1) gives "a1".
                    var sb = new StringBuilder();
                    for (int ci = 0; ci < paramCount; ci++)
                        sb.Append(GetParam(ci)?.ToString() ?? "");
                    args.Result = sb.ToString();
                    break;
                case "padleft":
                    // Only the first character of the pad argument is used, and empty pad text
                    // means a space, so padleft('7', 3, '0') gives "007". The width comes from
                    // Convert.ToInt32, and a width at or below the text length leaves it
                    // unchanged. With fewer than three arguments the input is returned unpadded.
                    if (paramCount >= 3)
                    {
                        var pl = GetParam(0)?.ToString() ?? "";
                        var totalWidth = Convert.ToInt32(GetParam(1));
                        var padCharStr = GetParam(2)?.ToString() ?? " ";
                        args.Result = pl.PadLeft(totalWidth, padCharStr.Length > 0 ? padCharStr[0] : ' ');
                    }
                    else args.Result = GetParam(0)?.ToString() ?? "";
                    break;
                case "padright":
                    // Mirrors padleft on the right side, so padright('ab', 4, '.') gives "ab..".
                    if (paramCount >= 3)
                    {
                        var pr = GetParam(0)?.ToString() ?? "";
                        var totalWidth = Convert.ToInt32(GetParam(1));
                        var padCharStr = GetParam(2)?.ToString() ?? " ";
                        args.Result = pr.PadRight(totalWidth, padCharStr.Length > 0 ? padCharStr[0] : ' ');
                    }
                    else args.Result = GetParam(0)?.ToString() ?? "";
                    break;
            }
        }

        /// <summary>
        /// Matching ignores case throughout. contains, startswith and endswith compare ordinally
        /// and return false when either argument is missing.
        /// </summary>
        private static void EvalStringMatchFunction(string name, FunctionEventArgs args, int paramCount, Func<int, object> GetParam)
        {
            switch (name)
            {
                case "like":
                    if (paramCount >= 2)
                    {
                        var like = GetParam(0)?.ToString() ?? "";
                        var pattern = GetParam(1)?.ToString() ?? "";
                        // The SQL-style pattern becomes an anchored regex that is matched without
                        // regard to case and bounded by Constants.RegexTimeout, so
                        // like('Report7.pdf', 'report%.pdf') is true.
                        args.Result = Regex.IsMatch(like, ConvertLikePatternToRegex(pattern), RegexOptions.IgnoreCase, Constants.RegexTimeout);
                    }
                    else args.Result = false;
                    break;
                case "contains":
                    // Empty search text matches any input, because IndexOf of empty text returns
                    // 0; StartsWith and EndsWith also match empty text.
                    args.Result = paramCount >= 2 && (GetParam(0)?.ToString() ?? "").IndexOf(GetParam(1)?.ToString() ?? "", StringComparison.OrdinalIgnoreCase) >= 0;
                    break;
                case "startswith":
                    args.Result = paramCount >= 2 && (GetParam(0)?.ToString() ?? "").StartsWith(GetParam(1)?.ToString() ?? "", StringComparison.OrdinalIgnoreCase);
                    break;
                case "endswith":
                    args.Result = paramCount >= 2 && (GetParam(0)?.ToString() ?? "").EndsWith(GetParam(1)?.ToString() ?? "", StringComparison.OrdinalIgnoreCase);
                    break;
            }
        }

        /// <summary>
        /// Translates % into .* and _ into a single dot, escapes every other character and anchors
        /// both ends, so the whole input must match; 'A_%.txt' becomes ^A..*\.txt$.
        /// </summary>
        private static string ConvertLikePatternToRegex(string pattern)
        {
            var sb = new StringBuilder("^");
            foreach (char c in pattern)
            {
                if (c == '%') // Any number of characters
                    sb.Append(".*");
                else if (c == '_') // Exactly one character
                    sb.Append(".");
                else
                    sb.Append(Regex.Escape(c.ToString()));
            }
            sb.Append("$");
            return sb.ToString();
        }

        /// <summary>
        /// Each regex function reads the input first and the pattern second, matches without regard
        /// to case and is bounded by Constants.RegexTimeout; regexescape escapes its argument so it
        /// can serve as a literal pattern.
        /// </summary>
        private static void EvalRegexFunction(string name, FunctionEventArgs args, int paramCount, Func<int, object> GetParam)
        {
            switch (name)
            {
                case "regexismatch":
                    EvalRegexIsMatch(args, paramCount, GetParam);
                    break;
                case "regexmatch":
                    EvalRegexMatch(args, paramCount, GetParam);
                    break;
                case "regexmatchgroup":
                    EvalRegexMatchGroup(args, paramCount, GetParam);
                    break;
                case "regexreplace":
                    EvalRegexReplace(args, paramCount, GetParam);
                    break;
                case "regexmatches":
                    EvalRegexMatches(args, paramCount, GetParam);
                    break;
                case "regexescape":
                    args.Result = paramCount >= 1 ? Regex.Escape(GetParam(0)?.ToString() ?? "") : "";
                    break;
            }
        }

        /// <summary>
        /// Any exception, including one from an invalid pattern or a timeout, is logged and turns
        /// into false, so a bad configured pattern does not abort the whole expression.
        /// </summary>
        private static void EvalRegexIsMatch(FunctionEventArgs args, int paramCount, Func<int, object> GetParam)
        {
            if (paramCount >= 2)
            {
                try
                {
                    args.Result = Regex.IsMatch(GetParam(0)?.ToString() ?? "", GetParam(1)?.ToString() ?? "", RegexOptions.IgnoreCase, Constants.RegexTimeout);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, $"Regex evaluation failed - check expression configuration.");
                    args.Result = false;
                }
            }
            else args.Result = false;
        }

        /// <summary>
        /// Gives the text of the first match, or empty text when nothing matches; errors are logged
        /// and also give empty text.
        /// </summary>
        private static void EvalRegexMatch(FunctionEventArgs args, int paramCount, Func<int, object> GetParam)
        {
            if (paramCount >= 2)
            {
                try
                {
                    var m = Regex.Match(GetParam(0)?.ToString() ?? "", GetParam(1)?.ToString() ?? "", RegexOptions.IgnoreCase, Constants.RegexTimeout);
                    args.Result = m.Success ? m.Value : "";
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, $"Regex evaluation failed - check expression configuration.");
                    args.Result = "";
                }
            }
            else args.Result = "";
        }

        /// <summary>
        /// The group index defaults to 1, the first capture group, while 0 is the whole match, so
        /// regexmatchgroup('INV-042', 'INV-(\d+)') gives "042". An index past the last group gives
        /// empty text. Because the index conversion sits inside the try, an index that cannot be
        /// converted is also logged and gives empty text.
        /// </summary>
        private static void EvalRegexMatchGroup(FunctionEventArgs args, int paramCount, Func<int, object> GetParam)
        {
            if (paramCount >= 2)
            {
                try
                {
                    var m = Regex.Match(GetParam(0)?.ToString() ?? "", GetParam(1)?.ToString() ?? "", RegexOptions.IgnoreCase, Constants.RegexTimeout);
                    int groupIdx = paramCount >= 3 ? Convert.ToInt32(GetParam(2)) : 1;
                    args.Result = m.Success && groupIdx < m.Groups.Count ? m.Groups[groupIdx].Value : "";
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, $"Regex evaluation failed - check expression configuration.");
                    args.Result = "";
                }
            }
            else args.Result = "";
        }

        /// <summary>
        /// regexreplace(input, pattern, replacement) accepts $1-style group references in the
        /// replacement, as Regex.Replace does. On an error the input is returned unchanged, and
        /// with fewer than three arguments the input is returned as text.
        /// </summary>
        private static void EvalRegexReplace(FunctionEventArgs args, int paramCount, Func<int, object> GetParam)
        {
            if (paramCount >= 3)
            {
                try
                {
                    args.Result = Regex.Replace(GetParam(0)?.ToString() ?? "", GetParam(1)?.ToString() ?? "", GetParam(2)?.ToString() ?? "", RegexOptions.IgnoreCase, Constants.RegexTimeout);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, $"Regex evaluation failed - check expression configuration.");
                    args.Result = GetParam(0)?.ToString() ?? "";
                }
            }
            else args.Result = paramCount >= 1 ? GetParam(0)?.ToString() ?? "" : "";
        }

        /// <summary>
        /// Collects the text of every match and joins them with a comma and space, so
        /// regexmatches('a1 b22', '\d+') gives "1, 22"; no match gives empty text.
        /// </summary>
        private static void EvalRegexMatches(FunctionEventArgs args, int paramCount, Func<int, object> GetParam)
        {
            if (paramCount >= 2)
            {
                try
                {
                    var matches = Regex.Matches(GetParam(0)?.ToString() ?? "", GetParam(1)?.ToString() ?? "", RegexOptions.IgnoreCase, Constants.RegexTimeout);
                    var results = new List<string>();
                    foreach (Match m in matches) results.Add(m.Value);
                    args.Result = string.Join(", ", results);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, $"Regex evaluation failed - check expression configuration.");
                    args.Result = "";
                }
            }
            else args.Result = "";
        }

        /// <summary>
        /// Every function here except isnull treats empty text the same as null, so isnull('') is
        /// false while isnullorempty('') is true.
        /// </summary>
        private static void EvalNullFunction(
            string name,
            FunctionEventArgs args,
            int paramCount,
            Func<int, object> GetParam)
        {
            switch (name)
            {
                case "isnull":
                    // A call with no arguments counts as null.
                    args.Result = paramCount < 1 || GetParam(0) == null;
                    break;
                case "isnullorempty":
                    var val = paramCount >= 1 ? GetParam(0) : null;
                    args.Result = val == null || string.IsNullOrEmpty(val.ToString());
                    break;
                case "coalesce":
                    // Arguments are evaluated left to right, and evaluation stops at the first one
                    // that is neither null nor empty text, so later arguments are not run. When
                    // all are empty the result stays unset.
                    for (int i = 0; i < paramCount; i++)
                    {
                        var v = GetParam(i);
                        if (v != null && !string.IsNullOrEmpty(v.ToString()))
                        {
                            args.Result = v;
                            break;
                        }
                    }

                    break;
                case "ifnull":
                    // The fallback is evaluated only when the first argument is null or empty, so
                    // ifnull('', 'x') gives 'x'. With fewer than two arguments the result stays
                    // unset.
                    if (paramCount >= 2)
                    {
                        var check = GetParam(0);
                        args.Result = (check == null || string.IsNullOrEmpty(check.ToString())) ? GetParam(1) : check;
                    }

                    break;
            }
        }

        /// <summary>
        /// Accepts a DateTime as it is, or else parses the value's text with the invariant culture;
        /// any other input returns false with dt set to default.
        /// </summary>
        private static bool TryGetDateTime(object val, out DateTime dt)
        {
            if (val is DateTime d)
            {
                dt = d;
                return true;
            }

            // Lenient fallback: parse a non-empty date-looking string with the invariant culture.
            if (val != null && DateTime.TryParse(val.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
                return true;
            dt = default;
            return false;
        }

        /// <summary>
        /// now and today read the local clock, and today has a midnight time part.
        /// </summary>
        private static void EvalDateFunction(
            string name,
            FunctionEventArgs args,
            int paramCount,
            Func<int, object> GetParam)
        {
            switch (name)
            {
                case "now":
                    args.Result = DateTime.Now;
                    break;
                case "today":
                    args.Result = DateTime.Today;
                    break;
                case "parsedate":
                    EvalParseDate(args, paramCount, GetParam);
                    break;
                case "formatdate":
                    // The date is formatted through DateTime.ToString, so month and day names
                    // follow the current culture. A null format gives yyyy-MM-dd, and a missing
                    // second argument or a value that is not a date gives empty text.
                    if (paramCount >= 2 && TryGetDateTime(GetParam(0), out var fdt))
                        args.Result = fdt.ToString(GetParam(1)?.ToString() ?? "yyyy-MM-dd");
                    else args.Result = "";
                    break;
                case "dateadd":
                    EvalDateAdd(args, paramCount, GetParam);
                    break;
                case "datediff":
                    EvalDateDiff(args, paramCount, GetParam);
                    break;
                case "year":
                case UnitMonth:
                case "day":
                case "weekday":
                case "hour":
                case UnitMinute:
                case UnitSecond:
                    EvalDateComponent(name, args, paramCount, GetParam);
                    break;
            }
        }

        /// <summary>
        /// Missing, empty or unparsable input leaves the result unset. An exact parse with the
        /// given format is tried first; when it fails, the lenient invariant parse runs, so text
        /// that misses the format can still be read through the invariant culture's own patterns.
        /// </summary>
        private static void EvalParseDate(FunctionEventArgs args, int paramCount, Func<int, object> GetParam)
        {
            if (paramCount < 1) return;
            var str = GetParam(0)?.ToString();
            if (string.IsNullOrEmpty(str)) return;

            // ParseDate(string, format) — exact invariant-culture parse first; a value that does not
            // parse leaves the result null instead of throwing.
            if (paramCount >= 2)
            {
                var format = GetParam(1)?.ToString();
                if (DateTime.TryParseExact(str, format, CultureInfo.InvariantCulture, DateTimeStyles.None, out var exact))
                {
                    args.Result = exact;
                    return;
                }
            }

            if (DateTime.TryParse(str, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt))
                args.Result = dt;
        }

        /// <summary>
        /// dateadd(date, amount, unit) converts the amount with Convert.ToInt32, which rounds
        /// halves to even, so 1.5 adds 2 and 2.5 also adds 2. Units accept singular or plural
        /// forms, and a null or unrecognized unit such as week adds days. A missing argument or an
        /// unparsable date leaves the result unset.
        /// </summary>
        private static void EvalDateAdd(FunctionEventArgs args, int paramCount, Func<int, object> GetParam)
        {
            // DateAdd(datetime, amount, unit)
            if (paramCount < 3 || !TryGetDateTime(GetParam(0), out var ddt)) return;
            int addAmount = Convert.ToInt32(GetParam(1));
            var unit = GetParam(2)?.ToString()?.ToLowerInvariant() ?? "days";
            switch (unit)
            {
                case "years" or "year":
                    args.Result = ddt.AddYears(addAmount);
                    break;
                case "months" or UnitMonth:
                    // AddMonths keeps the day where it can and otherwise clamps to the month's
                    // last day, so adding one month to Jan 31 lands on the last day of February.
                    args.Result = ddt.AddMonths(addAmount);
                    break;
                case "hours" or "hour":
                    args.Result = ddt.AddHours(addAmount);
                    break;
                case "minutes" or UnitMinute:
                    args.Result = ddt.AddMinutes(addAmount);
                    break;
                case "seconds" or UnitSecond:
                    args.Result = ddt.AddSeconds(addAmount);
                    break;
                default:
                    args.Result = ddt.AddDays(addAmount);
                    break;
            }
        }

        /// <summary>
        /// Returns end minus start, negative when end comes first. Hours, minutes, seconds and days
        /// are exact TimeSpan totals as doubles, so two instants 36 hours apart give 1.5 days.
        /// Years and months are calendar-based through CalendarUnitsBetween. A missing argument or
        /// a value that is not a date gives 0.0.
        /// </summary>
        private static void EvalDateDiff(FunctionEventArgs args, int paramCount, Func<int, object> GetParam)
        {
            // DateDiff(start, end, unit)
            if (paramCount < 3 ||
                !TryGetDateTime(GetParam(0), out var ddStart) ||
                !TryGetDateTime(GetParam(1), out var ddEnd))
            {
                args.Result = 0.0;
                return;
            }

            var unit = GetParam(2)?.ToString()?.ToLowerInvariant() ?? "days";
            var diff = ddEnd - ddStart;
            switch (unit)
            {
                case "years" or "year":
                    args.Result = CalendarUnitsBetween(ddStart, ddEnd, years: true);
                    break;
                case "months" or UnitMonth:
                    args.Result = CalendarUnitsBetween(ddStart, ddEnd, years: false);
                    break;
                case "hours" or "hour":
                    args.Result = diff.TotalHours;
                    break;
                case "minutes" or UnitMinute:
                    args.Result = diff.TotalMinutes;
                    break;
                case "seconds" or UnitSecond:
                    args.Result = diff.TotalSeconds;
                    break;
                default:
                    args.Result = diff.TotalDays;
                    break;
            }
        }

        /// <summary>
        /// Whole calendar years/months between two instants plus the elapsed fraction of the next unit;
        /// negative when end precedes start.
        /// </summary>
        private static double CalendarUnitsBetween(DateTime start, DateTime end, bool years)
        {
            double sign = 1.0;
            // Swapping lets the rest run forward only; the sign restores the direction at the end.
            if (end < start)
            {
                (start, end) = (end, start);
                sign = -1.0;
            }

            // The first estimate comes from calendar fields alone and overshoots by one when the
            // end's day or time falls earlier than the start's; the anchor check corrects it. From
            // Jan 31 to Mar 15 of a leap year in months, the estimate is 2, but Jan 31 plus two
            // months is Mar 31, past the end, so whole becomes 1 with the anchor on Feb 29.
            int whole = years ? end.Year - start.Year : (end.Year - start.Year) * 12 + (end.Month - start.Month);
            var anchor = years ? start.AddYears(whole) : start.AddMonths(whole);
            if (anchor > end)
            {
                whole--;
                anchor = years ? start.AddYears(whole) : start.AddMonths(whole);
            }

            // The fraction measures progress through the next unit, whose length varies. In the
            // example the next anchor is Mar 31, giving a span of 31 days, and the end lies 15
            // days past Feb 29, so the result is 1 + 15/31, about 1.48 months. Because next always
            // lies after end, the fraction stays below 1.
            var next = years ? start.AddYears(whole + 1) : start.AddMonths(whole + 1);
            var span = (next - anchor).TotalSeconds;
            // A zero span gives a fraction of zero instead of a NaN from dividing zero by zero.
            double fraction = span > 0 ? (end - anchor).TotalSeconds / span : 0.0;
            return sign * (whole + fraction);
        }

        /// <summary>
        /// Returns the requested field of the date, or 0 when the argument is missing or not a
        /// date. weekday follows DayOfWeek, so Sunday is 0 and Saturday is 6.
        /// </summary>
        private static void EvalDateComponent(
            string name,
            FunctionEventArgs args,
            int paramCount,
            Func<int, object> GetParam)
        {
            if (!TryGetDateTime(paramCount >= 1 ? GetParam(0) : null, out var ddt))
            {
                args.Result = 0;
                return;
            }

            switch (name)
            {
                case "year":
                    args.Result = ddt.Year;
                    break;
                case UnitMonth:
                    args.Result = ddt.Month;
                    break;
                case "day":
                    args.Result = ddt.Day;
                    break;
                case "weekday":
                    args.Result = (int)ddt.DayOfWeek;
                    break;
                case "hour":
                    args.Result = ddt.Hour;
                    break;
                case UnitMinute:
                    args.Result = ddt.Minute;
                    break;
                case UnitSecond:
                    args.Result = ddt.Second;
                    break;
            }
        }

        /// <summary>
        /// iif evaluates only the chosen branch after the condition, so side effects such as store
        /// run in that branch alone. A condition that is not a bool goes through Convert.ToBoolean,
        /// which treats a nonzero number as true and accepts the texts true and false. With fewer
        /// than three arguments the result stays unset.
        /// </summary>
        private static void EvalConditionalFunction(
            string name,
            FunctionEventArgs args,
            int paramCount,
            Func<int, object> GetParam)
        {
            switch (name)
            {
                case "iif":
                    if (paramCount >= 3)
                    {
                        bool condition = GetParam(0) is bool b ? b : Convert.ToBoolean(GetParam(0));
                        args.Result = condition ? GetParam(1) : GetParam(2);
                    }

                    break;
                case "switch":
                    if (paramCount >= 3)
                    {
                        // switch(value, case1, result1, ..., default) compares as text without
                        // regard to case and evaluates results lazily. For switch('B', 'a', 1,
                        // 'b', 2, 0) there are six arguments and i runs over 1 and 3; 'b' matches
                        // at 3, so the result is 2.
                        var switchVal = GetParam(0)?.ToString();
                        for (int i = 1; i < paramCount - 1; i += 2)
                        {
                            if (string.Equals(switchVal, GetParam(i)?.ToString(), StringComparison.OrdinalIgnoreCase))
                            {
                                args.Result = GetParam(i + 1);
                                return;
                            }
                        }

                        // An odd number of arguments after the value leaves a trailing default,
                        // such as the 0 in the six-argument example. With five arguments there are
                        // two pairs and no default, so an unmatched value leaves the result unset.
                        if ((paramCount - 1) % 2 == 1)
                            args.Result = GetParam(paramCount - 1); // default value
                    }

                    break;
            }
        }

        private static void EvalAggregateFunction(
            string name,
            FunctionEventArgs args,
            int paramCount,
            Func<int, object> GetParam)
        {
            // Min/max over dates yield a date when every non-null argument is a DateTime.
            if (name is "listmin" or "listmax")
            {
                var dates = FlattenAggregateDates(paramCount, GetParam);
                if (dates != null)
                {
                    args.Result = name == "listmin" ? dates.Min() : dates.Max();
                    return;
                }
            }

            var values = FlattenAggregateValues(paramCount, GetParam);

            switch (name)
            {
                case "sum":
                    args.Result = values.Sum();
                    break;
                case "avg":
                    args.Result = values.Count > 0 ? values.Sum() / values.Count : 0.0;
                    break;
                case "listmin":
                    args.Result = values.Count > 0 ? values.Min() : 0.0;
                    break;
                case "listmax":
                    args.Result = values.Count > 0 ? values.Max() : 0.0;
                    break;
                case "listcount":
                    args.Result = values.Count;
                    break;
            }
        }

        // Returns the date list when every non-null argument is a DateTime, or null when any is not (so the
        // caller falls back to numeric aggregation) or when there are no dates at all.
        private static List<DateTime> FlattenAggregateDates(int paramCount, Func<int, object> GetParam)
        {
            var dates = new List<DateTime>();
            for (int i = 0; i < paramCount; i++)
            {
                var val = GetParam(i);
                // Only List<object> is flattened, and only one level deep; a nested list or any
                // other collection type counts as a value that is not a date and sends the call to
                // numeric aggregation.
                if (val is List<object> listVal)
                {
                    foreach (var item in listVal)
                    {
                        if (item == null) continue; // nulls are skipped
                        if (item is DateTime itemDate) dates.Add(itemDate);
                        else return null;
                    }
                }
                else if (val != null)
                {
                    if (val is DateTime dtVal) dates.Add(dtVal);
                    else return null;
                }
            }
            return dates.Count > 0 ? dates : null;
        }

        /// <summary>
        /// Each argument or list item yields exactly one double, and unlike on the date path, nulls
        /// are kept as 0.0 instead of being skipped.
        /// </summary>
        private static List<double> FlattenAggregateValues(int paramCount, Func<int, object> GetParam)
        {
            var values = new List<double>();
            for (int i = 0; i < paramCount; i++)
            {
                var val = GetParam(i);
                if (val is List<object> listVal)
                    foreach (var item in listVal) values.Add(ToDouble(item));
                else
                    values.Add(ToDouble(val));
            }
            return values;
        }

        /// <summary>
        /// Normalizes any value that carries lookups into a list. A ComparableLookupList gives its
        /// Lookups list, a List&lt;Lookup&gt; is returned as the same instance, and a single Lookup
        /// is wrapped in a new list. Anything not handled below, including null and text, gives an
        /// empty list.
        /// </summary>
        internal static List<MFilesAPI.Lookup> ExtractLookups(object val)
        {
            if (val is ComparableLookupList clList) return clList.Lookups;
            if (val is List<MFilesAPI.Lookup> lookupList) return lookupList;
            if (val is MFilesAPI.Lookup single) return new List<MFilesAPI.Lookup> { single };
            // A bare int becomes a lookup with that Item and Version -1, which lookupversion(s)
            // drops unless a positive explicit version is given or a vault resolves its latest
            // version.
            if (val is int intId) return new List<MFilesAPI.Lookup> { new MFilesAPI.LookupClass { Item = intId, Version = -1 } };
            return new List<MFilesAPI.Lookup>();
        }

        /// <summary>
        /// Numeric boxes convert directly; other values are parsed as invariant text after commas
        /// become points, so "1,5" gives 1.5. Null and unparsable text give 0.0.
        /// </summary>
        internal static double ToDouble(object val)
        {
            if (val is double d) return d;
            if (val is int i) return i;
            if (val is long l) return l;
            if (val is decimal dc) return (double)dc;
            if (val != null && double.TryParse(val.ToString().Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out var parsedVal))
                return parsedVal;
            return 0.0;
        }

        /// <summary>
        /// Resolves a culture name and falls back to the invariant culture when the name is blank
        /// or unknown, so a bad culture argument does not make tostring fail.
        /// </summary>
        private static CultureInfo GetCultureOrInvariant(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return CultureInfo.InvariantCulture;
            try { return CultureInfo.GetCultureInfo(name); }
            catch (CultureNotFoundException) { return CultureInfo.InvariantCulture; }
        }

        /// <summary>
        /// Finds the FileInfoList in an explicit last argument or in the FileContextKey entry, then
        /// dispatches. Singular functions pick one file by index and plural ones join every
        /// matching file. With no list available, filecount gives 0, the plural names ending in s
        /// give empty text and the rest give null.
        /// </summary>
        private static void EvalFileFunction(
            string name,
            FunctionEventArgs args,
            int paramCount,
            Func<int, object> GetParam,
            Dictionary<string, object> variables)
        {
            FileInfoList fileList = null;
            // The last argument is evaluated once to test its type. When it is a FileInfoList, the
            // count drops by one and GetParam is rewrapped so the helpers see only the remaining
            // arguments; filename('pdf', 0, files) then acts as filename('pdf', 0) on files.
            if (paramCount > 0 && GetParam(paramCount - 1) is FileInfoList paramFileList)
            {
                fileList = paramFileList;
                paramCount--; // last param is the FileList context
                var origGetParam = GetParam;
                GetParam = i => i < paramCount ? origGetParam(i) : null;
            }
            else if (variables.TryGetValue(FileContextKey, out var f))
            {
                // A context entry of any other type is ignored and leads to the empty fallback.
                if (f is FileInfoList contextFileList)
                {
                    fileList = contextFileList;
                }
            }

            if (fileList == null) // fallback empty
            {
                args.Result = name == "filecount" ? (object)0 : (name.EndsWith("s") ? (object)"" : null);
                return;
            }

            switch (name)
            {
                case "filecount":
                    EvalFileCount(args, paramCount, GetParam, fileList);
                    break;
                case "fileid":
                    EvalFileSingle(args, paramCount, GetParam, fileList, f => f.Id);
                    break;
                case "fileids":
                    EvalFileMulti(args, paramCount, GetParam, fileList, f => f.Id.ToString());
                    break;
                case "filename":
                    EvalFileSingle(args, paramCount, GetParam, fileList, f => f.FullName);
                    break;
                case "filenames":
                    EvalFileMulti(args, paramCount, GetParam, fileList, f => f.FullName);
                    break;
                case "fileext":
                    EvalFileExtSingle(args, paramCount, GetParam, fileList);
                    break;
                case "fileextensions":
                    EvalFileMulti(args, paramCount, GetParam, fileList, f => f.Extension ?? "");
                    break;
                case "filelink":
                    // Links are built by the list itself, so the selector captures fileList.
                    EvalFileSingle(args, paramCount, GetParam, fileList, f => fileList.GetMFilesLink(f));
                    break;
                case "filelinks":
                    EvalFileMulti(args, paramCount, GetParam, fileList, f => fileList.GetMFilesLink(f));
                    break;
                case "fileweblink":
                    EvalFileSingle(args, paramCount, GetParam, fileList, f => fileList.GetWebLink(f));
                    break;
                case "fileweblinks":
                    EvalFileMulti(args, paramCount, GetParam, fileList, f => fileList.GetWebLink(f));
                    break;
            }
        }

        /// <summary>
        /// Counts the files left after fileList.Filter; when no filter argument is given, null is
        /// passed.
        /// </summary>
        private static void EvalFileCount(FunctionEventArgs args, int paramCount, Func<int, object> GetParam, FileInfoList fileList)
        {
            var filter = paramCount >= 1 ? GetParam(0)?.ToString() : null;
            args.Result = fileList.Filter(filter).Files.Count;
        }

        /// <summary>
        /// A numeric first argument is an index and any other first argument is filter text; a
        /// second argument, when present, supplies the index. So filename(2) is the third file of
        /// the whole list and filename('pdf', 1) is the second file of the filtered list. An index
        /// outside the list gives null.
        /// </summary>
        private static void EvalFileSingle(FunctionEventArgs args, int paramCount, Func<int, object> GetParam, FileInfoList fileList, Func<FileInfo, object> selector)
        {
            string filter = null;
            int index = 0;
            if (paramCount >= 1)
            {
                var p0 = GetParam(0);
                if (p0 is int || p0 is long || p0 is double)
                    index = Convert.ToInt32(p0);
                else
                    filter = p0?.ToString();
            }
            if (paramCount >= 2)
            {
                index = Convert.ToInt32(GetParam(1));
            }

            var files = fileList.Filter(filter).Files;
            args.Result = (index >= 0 && index < files.Count) ? selector(files[index]) : null;
        }

        /// <summary>
        /// Joins the selected value of every filtered file with the separator, which defaults to a
        /// comma and space; filenames('pdf', '; ') joins with a semicolon. A null second argument
        /// gives a null separator, which string.Join treats as empty.
        /// </summary>
        private static void EvalFileMulti(FunctionEventArgs args, int paramCount, Func<int, object> GetParam, FileInfoList fileList, Func<FileInfo, string> selector)
        {
            var filter = paramCount >= 1 ? GetParam(0)?.ToString() : null;
            var separator = paramCount >= 2 ? GetParam(1)?.ToString() : ", ";
            var files = fileList.Filter(filter).Files;
            args.Result = string.Join(separator, files.Select(selector));
        }

        // FileExt takes an index only; FileExtensions is handled by EvalFileMulti.
        private static void EvalFileExtSingle(FunctionEventArgs args, int paramCount, Func<int, object> GetParam, FileInfoList fileList)
        {
            // The index comes from the first argument through Convert.ToInt32 and applies to the
            // unfiltered file list; an index outside the list gives null.
            int index = 0;
            if (paramCount >= 1)
            {
                index = Convert.ToInt32(GetParam(0));
            }
            args.Result = (index >= 0 && index < fileList.Files.Count) ? fileList.Files[index].Extension : null;
        }

        /// <summary>
        /// When the last argument is a List&lt;string&gt;, objectguid returns its first entry and
        /// objectguids joins the entries, taking the first argument as the separator only when
        /// there are at least two arguments. Otherwise both names return the GUID string stored
        /// under ObjectGuidContextKey, or null when it is absent or not a string.
        /// </summary>
        private static void EvalObjectGuidFunction(
            string name,
            FunctionEventArgs args,
            int paramCount,
            Func<int, object> GetParam,
            Dictionary<string, object> variables)
        {
            // Optional last param can be a list of object GUIDs
            bool isSingle = name.Equals("objectguid", StringComparison.OrdinalIgnoreCase);

            if (paramCount > 0 && GetParam(paramCount - 1) is List<string> passedList)
            {
                // List mode: objectguids() with optional separator
                if (isSingle)
                    args.Result = passedList.Count > 0 ? passedList[0] : null;
                else
                {
                    var separator = paramCount >= 2 ? GetParam(0)?.ToString() : ", ";
                    args.Result = string.Join(separator, passedList);
                }
                return;
            }

            // Context mode: single GUID from current object
            if (variables.TryGetValue(ObjectGuidContextKey, out var g))
            {
                if (g is string str)
                {
                    args.Result = str;
                    return;
                }
            }
            args.Result = null;
        }

        /// <summary>
        /// Mirrors the GUID logic for links. A List&lt;ObjVerEx&gt; in the last argument is turned
        /// into links; objectlink takes the first and objectlinks joins them all. Without a list,
        /// both names return the link of the ObjectContextKey object, or null when that entry is
        /// absent, of another type, or the link call throws.
        /// </summary>
        private static void EvalObjectLinkFunction(
            string name,
            FunctionEventArgs args,
            int paramCount,
            Func<int, object> GetParam,
            Dictionary<string, object> variables)
        {
            bool isSingle = name.Equals("objectlink", StringComparison.OrdinalIgnoreCase);

            if (paramCount > 0 && GetParam(paramCount - 1) is List<MFiles.VAF.Common.ObjVerEx> objVers)
            {
                var links = new List<string>();
                foreach (var ov in objVers)
                {
                    try
                    {
                        // An object whose link call throws or comes back empty is left out without
                        // stopping the rest, so there can be fewer links than objects.
                        var link = MFiles.VAF.Common.UrlHelper.GetMFilesLink(ov, false);
                        if (!string.IsNullOrEmpty(link)) links.Add(link);
                    }
                    catch
                    {
                    }
                }

                if (isSingle)
                {
                    args.Result = links.Count > 0 ? links[0] : null;
                }
                else
                {
                    // objectlinks('; ', objects) joins with a semicolon, while
                    // objectlinks(objects) has one argument and uses a comma and space.
                    var separator = paramCount >= 2 ? GetParam(0)?.ToString() : ", ";
                    args.Result = string.Join(separator, links);
                }
                return;
            }

            if (variables.TryGetValue(ObjectContextKey, out var o) && o is MFiles.VAF.Common.ObjVerEx ovEx)
            {
                try
                {
                    args.Result = MFiles.VAF.Common.UrlHelper.GetMFilesLink(ovEx, false);
                }
                catch
                {
                    args.Result = null;
                }
                return;
            }

            args.Result = null;
        }

        /// <summary>
        /// Although declared after the methods, this static readonly field is assigned by its
        /// initializer before its first use.
        /// </summary>
        private static readonly MFiles.VAF.Configuration.Logging.ILogger Logger = PcLog.GetLogger(typeof(NCalcCustomFunctions));
    }
}
