/*
 * Immutable-style value holder for the overflow buffer's paused and full flags and the head and
 * tail positions of its fresh and retry chains, with derived segment counts.
 */
using System;

namespace ConsultingPropertyCalculator
{
    public struct OverflowControlSnapshot
    {
        public bool Paused { get; set; }

        public bool Full { get; set; }

        public long FreshHead { get; set; }

        public long FreshTail { get; set; }

        public long RetryHead { get; set; }

        public long RetryTail { get; set; }

        /// <summary>
        /// Tail minus head is the live segment count; it is clamped at zero so an inverted pair
        /// (head 7, tail 5) reads as empty, not negative.
        /// </summary>
        public int FreshSegmentCount => (int)Math.Max(0, this.FreshTail - this.FreshHead);

        public int RetrySegmentCount => (int)Math.Max(0, this.RetryTail - this.RetryHead);

        public int TotalSegmentCount => this.FreshSegmentCount + this.RetrySegmentCount;

        public bool BothChainsEmpty => this.FreshSegmentCount == 0 && this.RetrySegmentCount == 0;
    }
}
