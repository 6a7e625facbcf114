// Stand-in for the application framework's placeholder expansion (MFiles.VAF.Placeholders).
// A placeholder is %SEGMENT.SEGMENT...%: PROPERTY_123, PROPERTY_{alias or GUID} (through lookups
// when chained), OBJID (the display ID), INTERNALID (the internal ID). A known property without a
// value gives empty text when HideMissingValues is on and stays as written otherwise; a
// placeholder the expander does not know stays as written.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using MFiles.VAF.Common;
using MFilesAPI;

namespace MFiles.VAF.Placeholders
{
    public class PlaceholderTemplateSettings
    {
        public bool HideMissingValues { get; set; }
        /// <summary>
        /// Expand never reads this setting or CommandProviders, whereas the framework uses it to
        /// turn on digit grouping for numbers it expands.
        /// </summary>
        public bool UseNumericDigitGrouping { get; set; }
        public object CommandProviders { get; set; }
    }

    public static class CommandProviders
    {
        /// <summary>
        /// Returns an empty object in this stub, whereas the framework returns its default set of
        /// command providers.
        /// </summary>
        public static object GetDefaultProviders() => new object();
    }

    public class PlaceholderExpansionResult
    {
        private readonly List<object> values;
        internal PlaceholderExpansionResult(string text, List<object> values) { Text = text; this.values = values; }
        public string Text { get; }

        /// <summary>The values the placeholders stood for, as T (objects, lookups, dates, numbers or flags).</summary>
        public IEnumerable<T> GetExpandedValues<T>()
        {
            foreach (var value in values)
            {
                if (value is T t) { yield return t; continue; }
                if (typeof(T) == typeof(ObjVerEx) && value is Lookup lo)
                {
                    yield return (T)(object)lo.ToObjVerEx(Owner);
                    continue;
                }
                if (value is Lookup || value is ObjVerEx) continue;
                object converted;
                try { converted = Convert.ChangeType(value, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T), CultureInfo.InvariantCulture); }
                catch (Exception ex) when (ex is InvalidCastException || ex is FormatException || ex is OverflowException) { continue; }
                yield return (T)converted;
            }
        }

        internal Vault Owner;
    }

    internal static class PlaceholderExpander
    {
        private static readonly Regex Token = new Regex("%([^%\\s]+)%");
        private static readonly Regex Segment = new Regex(@"^PROPERTY_(?:\{(?<name>[^}]+)\}|(?<name>[^.{}]+))$", RegexOptions.IgnoreCase);

        public static PlaceholderExpansionResult Expand(ObjVerEx obj, string text, PlaceholderTemplateSettings settings)
        {
            var values = new List<object>();
            if (string.IsNullOrEmpty(text)) return new PlaceholderExpansionResult(text ?? "", values) { Owner = obj.Vault };
            var expanded = Token.Replace(text, m =>
            {
                var resolved = Resolve(obj, m.Groups[1].Value);
                if (resolved == null) return m.Value;
                values.AddRange(resolved.Select(v => v.Value).Where(v => v != null));
                var texts = resolved.Where(v => v.Value != null).Select(v => v.Text).ToList();
                if (texts.Count == 0) return settings.HideMissingValues ? "" : m.Value;
                return string.Join("; ", texts);
            });
            return new PlaceholderExpansionResult(expanded, values) { Owner = obj.Vault };
        }

        /// <summary>The values a placeholder stands for; null when the placeholder is not known.</summary>
        private static List<(object Value, string Text)> Resolve(ObjVerEx obj, string path)
        {
            var current = new List<ObjVerEx> { obj };
            var segments = Regex.Split(path, @"\.(?![^{}]*\})");
            for (int i = 0; i < segments.Length; i++)
            {
                bool last = i == segments.Length - 1;
                var segment = segments[i];
                if (last && segment.Equals("OBJID", StringComparison.OrdinalIgnoreCase))
                    return current.Select(o => ((object)o.Info.DisplayID, o.Info.DisplayID)).ToList();
                if (last && segment.Equals("INTERNALID", StringComparison.OrdinalIgnoreCase))
                    return current.Select(o => ((object)o.ID, o.ID.ToString(CultureInfo.InvariantCulture))).ToList();
                var match = Segment.Match(segment);
                if (!match.Success) return null;
                int property = obj.Vault.ResolveName("propertydef", match.Groups["name"].Value);
                if (property < 0) return null;
                if (last)
                    return current.SelectMany(o => ValuesOf(o, property)).ToList();
                current = current.SelectMany(o => o.GetDirectReferences(property)).ToList();
            }
            return null;
        }

        private static IEnumerable<(object, string)> ValuesOf(ObjVerEx obj, int property)
        {
            var pv = obj.GetProperty(property);
            if (pv == null || pv.TypedValue.IsNULL()) yield break;
            var tv = pv.TypedValue;
            if (tv.DataType == MFDataType.MFDatatypeLookup || tv.DataType == MFDataType.MFDatatypeMultiSelectLookup)
            {
                foreach (var lookup in tv.GetValueAsLookups()) yield return (lookup, lookup.DisplayValue);
                yield break;
            }
            var one = new TypedValue();
            one.SetValue(tv.DataType, tv.Value);
            yield return (tv.Value, one.DisplayValue);
        }
    }
}
