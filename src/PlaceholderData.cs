using System;
using System.Collections.Generic;
using MFilesAPI;

namespace ConsultingPropertyCalculator
{
    /// <summary>
    /// Contains data retrieved for a placeholder.
    /// </summary>
    public class PlaceholderData
    {
        /// <summary>
        /// The text representation of the placeholder for display purposes, e.g. the single selection lookup display string, or if the placeholder was resolved to a multiselect lookup, a comma separated list of lookup display strings.
        /// If the placeholder was resolved to a single selection lookup, it contains the display string for the lookup. For multiselect lookups, it contains comma separated list of lookup display strings.
        /// </summary>
        public string Text { get; set; }
        /// <summary>
        /// Will contain the raw value for single selection lookup placeholders, or set true equality when used in calculations e.g. ObjectId = {Object.ReferenceProperty}
        /// </summary>
        public object RawValue { get; set; }
        /// <summary>
        /// If the placeholder resolved to a multiselect lookup property, this will contain the list of lookups. RawValue will also contain this list.
        /// </summary>
        public List<Lookup> Lookups { get; set; }
        /// <summary>
        /// The typed values below are each filled only for a matching property type; the remaining
        /// ones stay null.
        /// </summary>
        public DateTime? Date { get; set; }
        public double? Number { get; set; }
        public bool? Boolean { get; set; }
        /// <summary>
        /// This is the property definition ID the placeholder was resolved from, when one applies.
        /// </summary>
        public int? PropertyDef { get; set; }

        /// <summary>
        /// Hash of the placeholder key to be replaced in the string. Used to identify placeholders without relying on Text which may change.
        /// </summary>
        public string PlaceholderKey { get; set; }
        /// <summary>
        /// Indicates whether this placeholder contains multiple selected lookup values.
        /// </summary>
        public bool IsMultiSelectLookup { get; set; }
    }
}
