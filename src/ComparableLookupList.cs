using MFilesAPI;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ConsultingPropertyCalculator
{
    /// <summary>
    /// Represents a multiselect lookup value for comparison and logging purposes only.
    /// Contains a list of M-Files lookups and provides proper comparison methods.
    /// Sorts IDs internally to ensure consistent string representation.
    /// </summary>
    public class ComparableLookupList : IComparable, IComparable<ComparableLookupList>
    {
        private readonly string _sortedIds;

        /// <summary>
        /// The underlying lookups for this multiselect value.
        /// </summary>
        public List<Lookup> Lookups { get; }

        public ComparableLookupList(List<Lookup> lookups)
        {
            // A null list counts as an empty selection, whose key is the empty string.
            Lookups = lookups ?? new List<Lookup>();
            // Sorting the item IDs makes the key independent of selection order, so lookups 7,3
            // and 3,7 both become "3,7". Duplicates are kept, so 3,3 differs from 3.
            var sortedIds = Lookups.Select(l => l.Item).OrderBy(x => x).ToList();
            // Every comparison, equality check, hash code and ToString result uses this one
            // string, so these always agree with one another.
            _sortedIds = string.Join(",", sortedIds);
        }

        /// <summary>
        /// Gets the count of lookups in this multiselect list.
        /// </summary>
        public int Count => Lookups.Count;

        /// <summary>
        /// Compares this multiselect lookup with another object.
        /// Sorts IDs and compares to ensure order doesn't matter for equality.
        /// </summary>
        public int CompareTo(object obj)
        {
            if (obj is ComparableLookupList other)
                return CompareTo(other);

            // Also handle raw Lookup lists
            if (obj is List<Lookup> rawList)
                return CompareTo(new ComparableLookupList(rawList));

            // For other types, compare string representations. Null sorts as in the typed overload.
            return obj == null ? 1 : string.Compare(_sortedIds, obj.ToString(), StringComparison.Ordinal);
        }

        /// <summary>
        /// Compares this multiselect lookup with another multiselect lookup.
        /// </summary>
        public int CompareTo(ComparableLookupList other)
        {
            // A null list sorts after every non-null one.
            if (other == null)
                return 1;

            // Compare the sorted ID strings - order doesn't matter
            return string.Compare(_sortedIds, other._sortedIds, StringComparison.Ordinal);
        }

        /// <summary>
        /// Determines whether the specified object is equal to the current object.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is ComparableLookupList other)
                return _sortedIds == other._sortedIds;

            if (obj is List<Lookup> rawList)
                return _sortedIds == new ComparableLookupList(rawList)._sortedIds;

            // Unlike CompareTo, a string is never equal, even when CompareTo would return zero
            // for it.
            return false;
        }

        /// <summary>
        /// Returns a hash code for this instance.
        /// </summary>
        public override int GetHashCode()
        {
            return _sortedIds.GetHashCode();
        }

        /// <summary>
        /// Returns a string representation of the multiselect values for logging.
        /// </summary>
        public override string ToString()
        {
            return _sortedIds;
        }
    }
}
