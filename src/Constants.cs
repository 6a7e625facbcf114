using System;

namespace ConsultingPropertyCalculator
{
    /// <summary>
    /// Shared constants; the NVS namespace strings identify persisted vault data, so changing one
    /// leaves earlier data under the old namespace.
    /// </summary>
    public class Constants
    {
        // NVS namespace for dead letter queue entries
        public const string NVS_namespace_deadletter = "MFiles.ConsultingPropertyCalculator.DeadLetter";
        
        // Use a valid NVS namespace for rule execution state (keys become $Logs$Namespace<RuleID>)
        public const string NVS_namespace_ruleexecution = "MFiles.ConsultingPropertyCalculator.RuleExecution";

        // Use a valid NVS namespace for state transition schedule state (keys become $Logs$Namespace<ScheduleIndex>)
        public const string NVS_namespace_statetransition = "MFiles.ConsultingPropertyCalculator.StateTransition";

        // Use a valid NVS namespace for state transition force triggers (keys become $Logs$Namespace<ScheduleIndex>)
        public const string NVS_namespace_statetransition_force = "MFiles.ConsultingPropertyCalculator.StateTransitionForce";

        // Use a valid NVS namespace for the runtime-learned loop registry (keys become $Logs$Namespace<RuleOrGroupName>)
        public const string NVS_namespace_loopregistry = "MFiles.ConsultingPropertyCalculator.LoopRegistry";

        // Maximum number of NVS keys the loop registry is allowed to persist.
        public const int MaxLoopRegistryEntries = 500;

        // NVS namespaces for the durable overflow buffer (control records, fresh and retry stores).
        public const string NVS_namespace_overflow_control = "MFiles.ConsultingPropertyCalculator.OverflowControl";
        /// <summary>
        /// The prefix ends with a dot, so each store name is formed by appending a suffix directly.
        /// </summary>
        public const string NVS_namespace_overflow_fresh_prefix = "MFiles.ConsultingPropertyCalculator.Overflow.Fresh.";
        public const string NVS_namespace_overflow_retry_prefix = "MFiles.ConsultingPropertyCalculator.Overflow.Retry.";

        // Key name of the overflow segment store.
        public const string NVS_overflow_segment_key = "batch";
        // At most this many objects per overflow segment...
        public const int OverflowSegmentSize = 10000;
        // ...at most this many segments per store...
        public const int MaxOverflowSegments = 10;
        // ...and at most this many objects in total.
        public const int MaxOverflowObjects = 100000;
        // Soft cap on the number of objects in the overflow store.
        public const int OverflowWarnThreshold = 80000;

        // Rolling per-cycle spill ring capacity.
        public const int OverflowRingSize = 20;
        // Once the in-memory enqueue queue reaches this many tasks, new objects are diverted
        // to the durable overflow store instead of being queued.
        public const int TaskQueueSpillThreshold = 2000;
        // Historical config key for the old reverse "spillback" target. The value is retained only so
        // existing OverflowControl structures remain readable; it no longer refills the queue.
        public const int TaskQueueSpillTarget = 0;

        /// <summary>Maximum time a single <see cref="System.Text.RegularExpressions.Regex.Match"/> or
        /// <see cref="System.Text.RegularExpressions.Regex.Replace"/> call may run before throwing
        /// <see cref="System.Text.RegularExpressions.RegexMatchTimeoutException"/>.</summary>
        public static readonly TimeSpan RegexTimeout = TimeSpan.FromSeconds(5);

        /// <summary>
        /// Timing constants for cache expiration.
        /// </summary>
        public static class CacheExpiration
        {

            /// <summary>
            /// How many minutes to keep each entry in the class-level cache.
            /// </summary>
            public const int ClassCacheMinutes = 2;
        }

        /// <summary>
        /// NVS retry configuration for dead letter queue operations.
        /// These values prevent cascading failures during high-volume task processing.
        /// </summary>
        public static class NvsRetry
        {
            /// <summary>Maximum retry attempts for NVS read and write operations.</summary>
            public const int MaxRetries = 10;

            /// <summary>Delay between NVS retry attempts in milliseconds.</summary>
            public const int RetryDelayMs = 1000;

            /// <summary>Maximum random jitter added to retry delay (avoids thundering herd).</summary>
            public const int JitterMs = 500;
        }

        // NVS timestamp format
        public const string NVS_timeFormat = "yyyy.MM.dd-HH.mm.ss.ffff";

        // Shared upper bound on search result counts
        public const int MaxSearchResults = 100000;
    }
}
