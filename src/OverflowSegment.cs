/*
 * Numbered batch of overflow entries that is appended to a chain as one unit.
 */
using System.Collections.Generic;

namespace ConsultingPropertyCalculator
{
    public class OverflowSegment
    {
        public long Index { get; set; }

        public List<OverflowEntry> Entries { get; set; }
    }
}
