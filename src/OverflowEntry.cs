/*
 * Serializable record for one object waiting in the overflow buffer: its type and object ids,
 * trigger mode, attempt count and two UTC timestamps stored as raw ticks. Nullable DateTime
 * wrappers convert to and from those ticks, and IsDue compares the next-attempt ticks with the
 * current time.
 */
using System;
using Newtonsoft.Json;

namespace ConsultingPropertyCalculator
{
    public class OverflowEntry
    {
        /// <summary>
        /// Single-letter JSON names keep each serialized entry short, since segments hold many
        /// entries.
        /// </summary>
        [JsonProperty("t")]
        public int TypeId { get; set; }

        [JsonProperty("o")]
        public int ObjectId { get; set; }

        [JsonProperty("g")]
        public bool TriggerMode { get; set; }

        [JsonProperty("a")]
        public int AttemptCount { get; set; }

        [JsonProperty("f")]
        public long FirstFailureUtcTicks { get; set; }

        [JsonProperty("n")]
        public long NextAttemptUtcTicks { get; set; }

        [JsonIgnore]
        public DateTime? FirstFailureUtc
        {
            // Zero ticks stands for "no value", so the getter returns null instead of the year-one
            // date.
            get => this.FirstFailureUtcTicks > 0 ? new DateTime(this.FirstFailureUtcTicks, DateTimeKind.Utc) : (DateTime?)null;
            // Non-UTC inputs are converted to UTC first; assigning null stores zero.
            set => this.FirstFailureUtcTicks = value.HasValue ? value.Value.ToUniversalTime().Ticks : 0;
        }

        [JsonIgnore]
        public DateTime? NextAttemptUtc
        {
            get => this.NextAttemptUtcTicks > 0 ? new DateTime(this.NextAttemptUtcTicks, DateTimeKind.Utc) : (DateTime?)null;
            set => this.NextAttemptUtcTicks = value.HasValue ? value.Value.ToUniversalTime().Ticks : 0;
        }

        /// <summary>
        /// An entry with zero next-attempt ticks, as fresh entries have, is due at any time.
        /// </summary>
        public bool IsDue(DateTime nowUtc)
            => this.NextAttemptUtcTicks <= nowUtc.Ticks;
    }
}
