// Stand-in for the vault server's search: evaluates the search conditions the plug-in builds
// against the objects (and value-list items) held in memory.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace MFilesAPI
{
    internal static class Search
    {
        /// <summary>The latest versions of the objects that meet every condition, by type and ID.
        /// Deleted objects are found too unless a condition on deletion leaves them out.</summary>
        public static List<(StoredObject Object, StoredVersion Version)> Find(Vault vault, IEnumerable<SearchCondition> conditions, int maxResults)
        {
            lock (vault.Sync)
            {
                var list = conditions.ToList();
                var hits = vault.Objects.Values
                    .Where(o => list.All(c => Matches(c, o, o.Latest.Properties)))
                    .OrderBy(o => o.Type).ThenBy(o => o.ID)
                    .Select(o => (o, o.Latest));
                return (maxResults > 0 ? hits.Take(maxResults) : hits).ToList();
            }
        }

        /// <summary>True when one object, with the given properties, meets every condition.</summary>
        public static bool Matches(Vault vault, IEnumerable<SearchCondition> conditions, int type, int id, PropertyValues properties)
        {
            lock (vault.Sync)
            {
                var o = vault.Find(type, id);
                return conditions.All(c => Matches(c, o, properties));
            }
        }

        private static bool Matches(SearchCondition condition, StoredObject o, PropertyValues properties)
        {
            var e = condition.Expression;
            switch (e.Type)
            {
                case MFExpressionType.MFExpressionTypeDataStatusValue:
                    switch (e.DataStatusValueType)
                    {
                        case MFStatusType.MFStatusTypeObjectID: return Compare(condition, o.ID);
                        case MFStatusType.MFStatusTypeObjectType: return Compare(condition, o.Type);
                        case MFStatusType.MFStatusTypeDeleted: return Compare(condition, o.Deleted);
                        case MFStatusType.MFStatusTypeCheckedOut: return Compare(condition, o.Latest.CheckedOut);
                    }
                    // Any status type other than object ID, object type, deletion and checkout
                    // never matches in this stub, whereas the server evaluates the other status
                    // values as well.
                    return false;
                case MFExpressionType.MFExpressionTypePropertyValue:
                    var pv = properties.FirstOrDefault(p => p.PropertyDef == e.DataPropertyValuePropertyDef);
                    return Compare(condition, pv?.TypedValue);
                // Other expression types, such as full-text expressions, never match in this stub,
                // whereas the server evaluates them.
                default:
                    return false;
            }
        }

        public static bool MatchesItem(SearchCondition condition, ValueListItem item)
        {
            if (condition.Expression.Type != MFExpressionType.MFExpressionTypeValueListItem) return false;
            object value = condition.Expression.DataValueListItemPropertyDef == MFValueListItemPropertyDef.MFValueListItemPropertyDefName ? item.Name : (object)item.ID;
            return Compare(condition, value);
        }

        /// <summary>Compares a stored value with the condition's value by the condition type.</summary>
        private static bool Compare(SearchCondition condition, object stored)
        {
            var wanted = condition.TypedValue;
            var type = condition.ConditionType;
            if (stored is TypedValue tv && TypedValue.IsLookupType(tv.DataType))
            {
                var have = tv.GetValueAsLookups().Select(l => l.Item).ToList();
                var want = TypedValue.IsLookupType(wanted.DataType) ? wanted.GetValueAsLookups().Select(l => l.Item).ToList()
                    : wanted.Value == null ? new List<int>() : new List<int> { Convert.ToInt32(wanted.Value, CultureInfo.InvariantCulture) };
                bool any = want.Count == 0 ? have.Count == 0 : have.Intersect(want).Any();
                switch (type)
                {
                    case MFConditionType.MFConditionTypeNotEqual:
                    case MFConditionType.MFConditionTypeNotIn:
                    case MFConditionType.MFConditionTypeDoesNotContain:
                        return !any;
                    default:
                        return any;
                }
            }
            object left = stored is TypedValue t ? t.Value : stored;
            object right = wanted.Value;
            if (left is System.Collections.Generic.IEnumerable<Lookup>) left = null;
            switch (type)
            {
                case MFConditionType.MFConditionTypeContains:
                case MFConditionType.MFConditionTypeDoesNotContain:
                case MFConditionType.MFConditionTypeStartsWith:
                    string l = Text(left), r = Text(right);
                    bool hit = type == MFConditionType.MFConditionTypeStartsWith
                        ? l.StartsWith(r, StringComparison.OrdinalIgnoreCase)
                        : l.IndexOf(r, StringComparison.OrdinalIgnoreCase) >= 0;
                    return type == MFConditionType.MFConditionTypeDoesNotContain ? !hit : hit;
            }
            int? cmp = Order(left, right);
            switch (type)
            {
                case MFConditionType.MFConditionTypeEqual:
                case MFConditionType.MFConditionTypeIn: return cmp == 0;
                case MFConditionType.MFConditionTypeNotEqual:
                case MFConditionType.MFConditionTypeNotIn: return cmp != 0;
                case MFConditionType.MFConditionTypeGreaterThan: return cmp > 0;
                case MFConditionType.MFConditionTypeGreaterThanOrEqual: return cmp >= 0;
                case MFConditionType.MFConditionTypeLessThan: return cmp < 0;
                case MFConditionType.MFConditionTypeLessThanOrEqual: return cmp <= 0;
            }
            return false;
        }

        private static string Text(object value) => value is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : value?.ToString() ?? "";

        /// <summary>Orders two values: null and empty text are equal to each other and below every value; null when they can't be compared.</summary>
        private static int? Order(object left, object right)
        {
            bool leftEmpty = left == null || left is string ls && ls.Length == 0;
            bool rightEmpty = right == null || right is string rs && rs.Length == 0;
            if (leftEmpty || rightEmpty) return leftEmpty == rightEmpty ? 0 : leftEmpty ? -1 : 1;
            if (left is string || right is string) return string.Compare(Text(left), Text(right), StringComparison.OrdinalIgnoreCase);
            if (left is DateTime ld && right is DateTime rd) return ld.CompareTo(rd);
            if (left is bool lb && right is bool rb) return lb.CompareTo(rb);
            try { return Convert.ToDecimal(left, CultureInfo.InvariantCulture).CompareTo(Convert.ToDecimal(right, CultureInfo.InvariantCulture)); }
            catch (Exception ex) when (ex is InvalidCastException || ex is FormatException) { return null; }
        }
    }
}
