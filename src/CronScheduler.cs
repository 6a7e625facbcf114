using System;
using System.Linq;

namespace ConsultingPropertyCalculator
{
    /// <summary>
    /// Minimal CRON expression parser and scheduler.
    /// Supports: specific values (2), ranges (2-5), comma-separated (1,3,5), steps (*/4), wildcard (*)
    ///
    /// Format: "minute hour day month weekday"
    ///
    /// Examples:
    ///   "0 8 * * 1"    = Mondays at 08:00 UTC
    ///   "0 0,12 * * *" = Daily at 00:00 and 12:00 UTC
    ///   "30 2 1 * *"   = First day of each month at 02:30 UTC
    ///   "0 4 * * 1-5"  = Weekdays at 04:00 UTC
    ///   "0 */6 * * *"  = Every 6 hours
    /// </summary>
    public static class CronScheduler
    {
        /// <summary>
        /// Check if the current time matches the CRON expression.
        /// </summary>
        public static bool Matches(string cronExpression, DateTime time)
        {
            // A null or blank expression never matches, so a Cron transition left without an
            // expression never runs.
            if (string.IsNullOrWhiteSpace(cronExpression))
                return false;

            try
            {
                // Extra spaces and tabs between fields are tolerated, but exactly five fields are
                // required.
                var parts = cronExpression.Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length != 5)
                    return false;

                bool minuteMatches = FieldMatches(parts[0], time.Minute, 0, 59);
                bool hourMatches = FieldMatches(parts[1], time.Hour, 0, 23);
                bool dayMatches = FieldMatches(parts[2], time.Day, 1, 31);
                bool monthMatches = FieldMatches(parts[3], time.Month, 1, 12);
                // DayOfWeek numbers Sunday as 0, so weekday 0 means Sunday and 7 is out of range.
                bool weekdayMatches = FieldMatches(parts[4], (int)time.DayOfWeek, 0, 6);

                // Day and weekday use OR logic if both are specified (not wildcard)
                bool dayWeekdayMatch = parts[2] != "*" && parts[4] != "*"
                    ? (dayMatches || weekdayMatches)
                    : (dayMatches && weekdayMatches);

                // Any parse failure inside a field counts as no match rather than an error.
                return minuteMatches && hourMatches && dayWeekdayMatch && monthMatches;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Check if the CRON expression indicates the task should run now.
        /// Considers last execution time to avoid running the same time window twice.
        /// </summary>
        public static bool ShouldRunNow(string cronExpression, DateTime? lastRunUtc, DateTime nowUtc)
        {
            // An invalid expression never runs, including on the first cycle.
            if (!IsValid(cronExpression))
                return false;

            // If never run, run now
            if (lastRunUtc == null)
                return true;

            // Find the next occurrence after the last run
            var nextOccurrence = GetNextOccurrence(cronExpression, lastRunUtc.Value);
            // Null means no match within four years after the last run, as with "0 0 31 2 *"; such
            // a schedule never runs again.
            if (nextOccurrence == null)
                return false;

            // Run if we've reached or passed the next occurrence
            return nextOccurrence.Value <= nowUtc;
        }

        /// <summary>
        /// Get the next occurrence of the CRON expression after the given time.
        /// </summary>
        public static DateTime? GetNextOccurrence(string cronExpression, DateTime afterUtc)
        {
            // Seconds are dropped and one minute is added, so a run at 08:00:40 looks for matches
            // from 08:01 on.
            if (!IsValid(cronExpression))
                return null;

            // Start from the next minute after afterUtc
            var candidate = new DateTime(afterUtc.Year, afterUtc.Month, afterUtc.Day, afterUtc.Hour, afterUtc.Minute, 0, DateTimeKind.Utc)
                .AddMinutes(1);

            // Search within the next four years, so a schedule on 29 February finds its next leap day
            var maxSearch = candidate.AddYears(4);

            // This checks every minute, up to about 2,100,000 calls to Matches, and each call parses
            // the expression again. Expressions that rarely match are costly.
            while (candidate < maxSearch)
            {
                if (Matches(cronExpression, candidate))
                    return candidate;

                candidate = candidate.AddMinutes(1);
            }

            return null;
        }

        /// <summary>
        /// Validate if a CRON expression is properly formatted.
        /// </summary>
        public static bool IsValid(string cronExpression)
        {
            if (string.IsNullOrWhiteSpace(cronExpression))
                return false;

            try
            {
                var parts = cronExpression.Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length != 5)
                    return false;

                // Validate each field
                ValidateField(parts[0], 0, 59);  // minute
                ValidateField(parts[1], 0, 23);  // hour
                ValidateField(parts[2], 1, 31);  // day
                ValidateField(parts[3], 1, 12);  // month
                ValidateField(parts[4], 0, 6);   // weekday

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Checks run in the order step, range, list, single value. A field such as "1-3,5" goes to
        /// the range branch, where it fails to parse and so never matches.
        /// </summary>
        private static bool FieldMatches(string field, int value, int min, int max)
        {
            field = field.Trim();

            // Wildcard matches everything
            if (field == "*")
                return true;

            // Step values (e.g., */6, 0/30, 5-10/2)
            if (field.Contains("/"))
                return FieldMatchesStep(field, value, min, max);

            // Range (e.g., 1-5)
            if (field.Contains("-"))
                return ParseRange(field, min, max).Contains(value);

            // Comma-separated list (e.g., 1,3,5)
            if (field.Contains(","))
                return FieldMatchesList(field, value, min, max);

            // Specific value
            if (int.TryParse(field, out int specificValue))
                return value == specificValue;

            return false;
        }

        private static bool FieldMatchesStep(string field, int value, int min, int max)
        {
            var parts = field.Split('/');
            // A missing, non-numeric, zero or negative step never matches and avoids dividing by
            // zero.
            if (parts.Length != 2 || !int.TryParse(parts[1], out int step) || step <= 0)
                return false;

            var basePart = parts[0];

            if (basePart == "*")
            {
                // */6 means every 6 values starting from min
                return (value - min) % step == 0;
            }

            if (basePart.Contains("-"))
            {
                // 5-20/3 means every 3 values in range 5-20
                var range = ParseRange(basePart, min, max);
                // The count starts at the start of the clamped range: "5-20/3" matches 5, 8, 11,
                // 14, 17 and 20.
                return range.Contains(value) && (value - range.First()) % step == 0;
            }

            // 0/30 means every 30 values starting from 0
            if (int.TryParse(basePart, out int start))
                return value >= start && (value - start) % step == 0;

            return false;
        }

        private static bool FieldMatchesList(string field, int value, int min, int max)
        {
            var parts = field.Split(',');
            // Entries that do not parse become -1 and are dropped by the bounds filter, so one bad
            // entry does not void the list.
            return parts
                .Select(p => int.TryParse(p.Trim(), out int v) ? v : -1)
                .Where(v => v >= min && v <= max)
                .Contains(value);
        }

        private static System.Collections.Generic.IEnumerable<int> ParseRange(string field, int min, int max)
        {
            var parts = field.Split('-');
            if (parts.Length != 2)
                return System.Linq.Enumerable.Empty<int>();

            if (!int.TryParse(parts[0], out int start) || !int.TryParse(parts[1], out int end))
                return System.Linq.Enumerable.Empty<int>();

            // Clamping to the field bounds means "0-40" on days matches 1 to 31 instead of
            // failing.
            start = Math.Max(start, min);
            end = Math.Min(end, max);

            if (start > end)
                return System.Linq.Enumerable.Empty<int>();

            // start and end are inclusive: "2-5" yields 2, 3, 4 and 5.
            return System.Linq.Enumerable.Range(start, end - start + 1);
        }

        /// <summary>
        /// Throws FormatException for any field that Matches could not read. IsValid turns that
        /// into false.
        /// </summary>
        private static void ValidateField(string field, int min, int max)
        {
            field = field.Trim();

            // Wildcard is valid
            if (field == "*")
                return;

            // Step values
            if (field.Contains("/"))
            {
                ValidateStepField(field, min, max);
                return;
            }

            // Range
            if (field.Contains("-"))
            {
                ValidateRangeField(field, min, max);
                return;
            }

            // Comma-separated list
            if (field.Contains(","))
            {
                var parts = field.Split(',');
                foreach (var part in parts)
                {
                    ValidateField(part.Trim(), min, max);
                }
                return;
            }

            // Specific value
            if (!int.TryParse(field, out int value) || value < min || value > max)
                throw new FormatException($"Value out of range");
        }

        /// <summary>
        /// For a base like "5-20", validation goes through the range check; "*" bases need no
        /// check.
        /// </summary>
        private static void ValidateStepField(string field, int min, int max)
        {
            var parts = field.Split('/');
            if (parts.Length != 2 || !int.TryParse(parts[1], out int step) || step <= 0)
                throw new FormatException("Invalid step value");

            if (parts[0] != "*")
                ValidateField(parts[0], min, max);
        }

        private static void ValidateRangeField(string field, int min, int max)
        {
            var parts = field.Split('-');
            if (parts.Length != 2)
                throw new FormatException("Invalid range");

            if (!int.TryParse(parts[0], out int start) || !int.TryParse(parts[1], out int end))
                throw new FormatException("Invalid range values");

            // Validation is stricter than matching: ranges outside the bounds are rejected here,
            // though ParseRange would clamp them.
            if (start < min || end > max || start > end)
                throw new FormatException("Range out of bounds");
        }
    }
}
