using MFilesAPI;
using MFiles.VAF.Configuration.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace ConsultingPropertyCalculator
{
	/// <summary>
	/// Persists objects that have exhausted their retry budget into a vault named value,
	/// and computes the retry backoff intervals.
	/// </summary>
	public static class DeadLetterStore
	{
		private static readonly ILogger Logger = PcLog.GetLogger(typeof(DeadLetterStore));
		/// <summary>
		/// Used whenever no usable schedule is configured: 15 minutes, 1 hour, 5 hours, then 24
		/// hours.
		/// </summary>
		private static readonly int[] DefaultBackoffMinutes = new[] { 15, 60, 300, 1440 }; // 15m, 1h, 5h, 24h

		/// <summary>
		/// Parses backoff intervals from a comma-separated string like '15,60,300,1440'.
		/// Returns the default array if parsing fails.
		/// </summary>
		public static int[] ParseBackoffMinutes(string config)
		{
			if (string.IsNullOrWhiteSpace(config))
				return DefaultBackoffMinutes;

			var parts = config.Split(',');
			var result = new List<int>();
			foreach (var part in parts)
			{
				// Zero, negative and non-numeric entries are skipped, so "15,x,0,60" gives [15,
				// 60].
				if (int.TryParse(part.Trim(), out int minutes) && minutes > 0)
					result.Add(minutes);
			}
			return result.Count > 0 ? result.ToArray() : DefaultBackoffMinutes;
		}

		/// <summary>
		/// Gets the backoff delay for a given attempt number (1-based index).
		/// If attemptCount exceeds the array length, the last interval is repeated.
		/// </summary>
		public static TimeSpan GetBackoffDelay(int attemptCount, int[] backoffMinutes)
		{
			// A null or empty array falls back to the defaults, so indexing below never fails.
			if (backoffMinutes == null || backoffMinutes.Length == 0)
				backoffMinutes = DefaultBackoffMinutes;

			// attemptCount=1 is the initial attempt, attemptCount=2 is first retry, etc.
			// When attemptCount=1 fails: attempt 2 is scheduled
			// When attemptCount=2 fails: attempt 3 is scheduled
			// etc.
			// So for attemptCount=N failing, we look up index (N-1) (0-based)
			int idx = Math.Max(0, attemptCount - 1);

			// If beyond array length, repeat the last interval
			if (idx >= backoffMinutes.Length)
				idx = backoffMinutes.Length - 1;

			return TimeSpan.FromMinutes(backoffMinutes[idx]);
		}

		/// <summary>
		/// Records a failed object to the dead-letter list with timestamp and reason.
		/// </summary>
		public static void Record(Vault vault, int objectTypeId, int objectId, string reason, int maxEntries)
		{
			// This key format is what BacklogHealthReader parses back; changing it stops those
			// entries from being reported.
			var key = $"{objectTypeId},{objectId}";
			const int MaxAttempts = Constants.NvsRetry.MaxRetries;
			int attempt = 0;

			while (attempt < MaxAttempts)
			{
				try
				{
					var existing = vault.NamedValueStorageOperations.GetNamedValues(
						MFNamedValueType.MFBackOfficeValue, "MFiles.ConsultingPropertyCalculator.DeadLetter");
					// The clone keeps the state as read, so the conditional write fails if another
					// worker changed the archive in between, and the loop then reads again.
					var clone = existing.Clone();

					// An object that is already archived is always updated, even when the archive
					// is full; only new keys count against maxEntries.
					bool newKey = !existing.Names.Cast<string>().Contains(key);
					// A maxEntries of zero or less means no limit on the archive size.
					if (newKey && maxEntries > 0 && existing.Names.Count >= maxEntries)
					{
						// Archive is full and this key would grow it beyond the budget. Log
						// so the operator can see that permanently failing objects are being
						// silently dropped rather than tracked.
						string logMessage = $"Dead-letter archive is full ({existing.Names.Count} entries). " +
							$"Object ({objectTypeId}, {objectId}) failed permanently but was not archived. " +
							$"Reason: {reason}. Fix the root cause and clear the dead-letter list.";
						Logger.Error($"{logMessage}");
						break;
					}

					var timestamp = DateTime.UtcNow.ToString("yyyy.MM.dd-HH.mm.ss.ffff");
					var value = $"{timestamp};{reason}";
					existing.set_Value(key, value);
					// A concurrent change makes this call throw, which leads to the retry path
					// below.
					vault.NamedValueStorageOperations.SetNamedValuesIfUnmodified(
						MFNamedValueType.MFBackOfficeValue, "MFiles.ConsultingPropertyCalculator.DeadLetter", existing, clone);

					var message = $"Object ({objectTypeId}, {objectId}) gave up after exhausting its retry window " +
						$"and was moved to the dead-letter list. Reason: {reason}.";
					Logger.Error($"{message}");
					break; // Success
				}
				catch (Exception ex)
				{
					attempt++;
					if (attempt >= MaxAttempts)
					{
						Logger.Error(ex, $"Failed to record object ({objectTypeId}, {objectId}) in the dead-letter list after retries.");
						break;
					}
					// Random 0-500 ms jitter so retrying workers stop hammering in lockstep.
					var jitter = new Random().Next(0, Constants.NvsRetry.JitterMs);
					// Each retry waits 1.0 to 1.5 seconds, so ten failed attempts block the caller
					// for up to about 15 seconds before giving up.
					Thread.Sleep(Constants.NvsRetry.RetryDelayMs + jitter);
				}
			}
		}
	}
}
