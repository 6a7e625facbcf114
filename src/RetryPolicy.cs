using System;

namespace ConsultingPropertyCalculator
{
    /// <summary>
    /// One transient-failure registration outcome: keep waiting until a timed retry, or the
    /// object's failure window elapsed and the entry should dead-letter instead.
    /// </summary>
    public readonly struct RetryOutcome
    {
        /// <summary>Retry = stamp NextAttemptUtc, keep waiting. DeadLetter = enter dead letters.</summary>
        public RetryDecision Decision { get; }
        public int AttemptCount { get; }
        public DateTime FirstFailureUtc { get; }
        /// <summary>Only meaningful for Retry.</summary>
        public DateTime NextAttemptUtc { get; }
        /// <summary>The delay applied; only meaningful for Retry.</summary>
        public TimeSpan Delay { get; }

        private RetryOutcome(RetryDecision decision, int attemptCount, DateTime firstFailureUtc, DateTime nextAttemptUtc, TimeSpan delay)
        {
            Decision = decision;
            AttemptCount = attemptCount;
            FirstFailureUtc = firstFailureUtc;
            NextAttemptUtc = nextAttemptUtc;
            Delay = delay;
        }

        public static RetryOutcome Retry(int attemptCount, DateTime firstFailureUtc, DateTime nextAttemptUtc, TimeSpan delay)
            => new RetryOutcome(RetryDecision.Retry, attemptCount, firstFailureUtc, nextAttemptUtc, delay);

        public static RetryOutcome DeadLetter(int attemptCount, DateTime firstFailureUtc)
            => new RetryOutcome(RetryDecision.DeadLetter, attemptCount, firstFailureUtc, default, TimeSpan.Zero);
    }

    /// <summary>
    /// Single transient-failure attempt-counter / escalation path: bounded timed retries,
    /// then dead-letter once the configured failure window elapses.
    /// </summary>
    public static class RetryPolicy
    {
        /// <summary>
        /// Register one more transient failure and decide: retry after a backoff, or
        /// dead-letter because the object has been failing for <c>DeadLetterAfterDays</c>.
        /// </summary>
        /// <param name="attemptCount">The count carried on the entry BEFORE this failure.</param>
        /// <param name="firstFailureUtc">When this failure streak began (DateTime.MinValue until the first failure).</param>
        public static RetryOutcome RegisterFailure(int attemptCount, DateTime firstFailureUtc, DateTime nowUtc, BackgroundUpdateSettings settings)
        {
            var backoffMinutes = DeadLetterStore.ParseBackoffMinutes(settings?.RetryBackoffMinutes);
            // The default is 14 days when settings or the value are absent.
            var deadLetterAfterDays = settings?.DeadLetterAfterDays ?? 14;
            // A default (MinValue) start means this is the first failure, so the streak begins now
            // and cannot dead-letter at once unless the window is zero or less.
            var first = firstFailureUtc == default ? nowUtc : firstFailureUtc;
            var newAttempt = attemptCount + 1;

            // Escalation goes by elapsed time, not attempt count. For example, with 14 days a
            // failure 14 days after the first dead-letters whatever the attempt number.
            if (nowUtc - first >= TimeSpan.FromDays(deadLetterAfterDays))
                return RetryOutcome.DeadLetter(newAttempt, first);

            // The backoff uses the new attempt number, so the first failure gets the delay for
            // attempt 1.
            var delay = DeadLetterStore.GetBackoffDelay(newAttempt, backoffMinutes);
            return RetryOutcome.Retry(newAttempt, first, nowUtc.Add(delay), delay);
        }
    }
}
