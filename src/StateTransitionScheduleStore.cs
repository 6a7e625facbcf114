using System;
using System.Collections.Generic;
using System.Globalization;
using MFiles.VAF.Configuration.Logging;
using MFilesAPI;

namespace ConsultingPropertyCalculator
{
	/// <summary>
	/// Tracks per-transition last-run timestamps for state transition automations in
	/// vault NVS so the per-interval cadence survives VAF server restarts.
	///
	/// Also tracks transition failure backoff data in NVS at:
	///   MFiles.ConsultingPropertyCalculator.StateTransition
	/// Key: transition GUID
	/// Value: "yyyy.MM.dd-HH.mm.ss.ffff[;transitionedCount[;backoffUntilUtc]]"
	/// </summary>
	public class StateTransitionScheduleStore
	{
		/// <summary>
		/// Stall pauses are fixed at one day; RegisterStall adds this to the caller's time, so a
		/// stall at 10:00 UTC holds the transition back until 10:00 UTC the next day.
		/// </summary>
		private const int StallBackoffHours = 24;

		private readonly Vault vault;
		private readonly ILogger logger;
		private readonly Dictionary<string, DateTime> lastRunByGuid;
		private readonly Dictionary<string, int> lastCountByGuid;
		private readonly Dictionary<string, DateTime> backoffUntilByGuid;
		/// <summary>
		/// Filled only from NVS at construction, so a force request written after this store was
		/// built is not seen until a new store loads.
		/// </summary>
		private readonly HashSet<string> forcedGuids;
		/// <summary>
		/// Keys consumed in memory but not yet deleted from NVS; they stay here until a Flush
		/// succeeds, so a failed Flush retries the removal.
		/// </summary>
		private readonly HashSet<string> forcedToClear;
		private bool dirty;

		public StateTransitionScheduleStore(Vault vault)
		{
			this.vault       = vault;
			logger           = PcLog.GetLogger(typeof(StateTransitionScheduleStore));
			// Ordinal comparison makes GUID keys case-sensitive, so the same GUID in different
			// letter case counts as two transitions.
			lastRunByGuid    = new Dictionary<string, DateTime>(StringComparer.Ordinal);
			lastCountByGuid  = new Dictionary<string, int>(StringComparer.Ordinal);
			backoffUntilByGuid = new Dictionary<string, DateTime>(StringComparer.Ordinal);
			forcedGuids      = new HashSet<string>(StringComparer.Ordinal);
			forcedToClear    = new HashSet<string>(StringComparer.Ordinal);
			Load();
		}

		private void Load()
		{
			// Timing entries: NVS key = transition GUID, value = "yyyy.MM.dd-HH.mm.ss.ffff[;count[;backoffUntilUtc]]"
			try
			{
				var nvs = vault.NamedValueStorageOperations.GetNamedValues(
					MFNamedValueType.MFConfigurationValue,
					"MFiles.ConsultingPropertyCalculator.StateTransition");
				foreach (string guid in nvs.Names)
				{
					var raw = nvs.get_Value(guid)?.ToString();
					if (string.IsNullOrWhiteSpace(raw)) continue;
					// Field 0 is the last run, field 1 the count, field 2 the backoff end; the
					// optional fields are read only when the timestamp parses.
					string[] parts = raw.Split(new[] { ';' });
					// AssumeUniversal plus AdjustToUniversal keep the stored text as UTC, matching
					// the nowUtc values it is compared against.
					if (DateTime.TryParseExact(parts[0],
						"yyyy.MM.dd-HH.mm.ss.ffff", CultureInfo.InvariantCulture,
						DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
						out DateTime dt))
					{
						lastRunByGuid[guid] = dt;
						// An unparseable count is dropped rather than failing the entry; the last
						// run time is still kept.
						if (parts.Length > 1 && int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int count))
							lastCountByGuid[guid] = count;
						if (parts.Length > 2 && DateTime.TryParseExact(parts[2],
							"yyyy.MM.dd-HH.mm.ss.ffff", CultureInfo.InvariantCulture,
							DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
							out DateTime backoffUntil))
							backoffUntilByGuid[guid] = backoffUntil;
					}
				}
			}
			catch (Exception ex)
			{
				// A failed read leaves the store empty, so every transition looks never-run and
				// ShouldRun returns true for each.
				logger.Warn($"Failed to read state transition schedule state from NVS: {ex.Message}");
			}

			// Force-run flags: NVS key = "MFiles.ConsultingPropertyCalculator.StateTransitionForce",
			// value = any string (existence of the key = flag set).
			try
			{
				var nvs = vault.NamedValueStorageOperations.GetNamedValues(
					MFNamedValueType.MFConfigurationValue,
					"MFiles.ConsultingPropertyCalculator.StateTransitionForce");
				// Only key names matter here; the stored value is ignored.
				foreach (string guid in nvs.Names)
					forcedGuids.Add(guid);
			}
			catch (Exception ex)
			{
				logger.Warn($"Failed to read state transition force-run flags from NVS: {ex.Message}");
			}
		}

		/// <summary>
		/// Returns true when the transition is due for a run based on its schedule type
		/// and the last recorded run time for that transition.
		/// </summary>
		public bool ShouldRun(AutomaticStateTransition st, DateTime nowUtc)
		{
			if (st == null) return false;

			// Force flag supersedes all other checks — consumed by ClearForceIfSet before the run.
			if (!string.IsNullOrWhiteSpace(st.ArrayElementGuid) && forcedGuids.Contains(st.ArrayElementGuid))
				return true;

			// Inside stall backoff window — skip silently without logging.
			if (!string.IsNullOrWhiteSpace(st.ArrayElementGuid) &&
				backoffUntilByGuid.TryGetValue(st.ArrayElementGuid, out DateTime backoffUntil) &&
				nowUtc < backoffUntil)
				return false;

			DateTime? lastRun = null;
			if (!string.IsNullOrWhiteSpace(st.ArrayElementGuid) &&
				lastRunByGuid.TryGetValue(st.ArrayElementGuid, out DateTime dt))
				lastRun = dt;

			// Without a recorded run the transition is due at once, whatever its schedule or
			// backoff-free state.
			if (lastRun == null)
				return true; // never run — run now unconditionally, silent

			switch (st.ScheduleType)
			{
				case ScheduleType.EveryXHours:
					if (st.RepeatEveryHours <= 0) return true; // misconfigured guard
					// With RepeatEveryHours = 6 and a last run at 02:00, the transition is due
					// from 08:00 onward.
					return (nowUtc - lastRun.Value).TotalHours >= st.RepeatEveryHours;

				case ScheduleType.Cron:
					if (string.IsNullOrWhiteSpace(st.CronExpression)) return true; // misconfigured guard
					return CronScheduler.ShouldRunNow(st.CronExpression, lastRun, nowUtc);

				default:
					return true;
			}
		}

		/// <summary>
		/// Changes are in memory only until Flush writes them to NVS.
		/// </summary>
		public void MarkRan(AutomaticStateTransition st, DateTime nowUtc, int transitionedCount)
		{
			if (st == null || string.IsNullOrWhiteSpace(st.ArrayElementGuid)) return;
			lastRunByGuid[st.ArrayElementGuid] = nowUtc;
			lastCountByGuid[st.ArrayElementGuid] = transitionedCount;
			// Note: backoffUntil is intentionally not cleared here — MarkRan is only
			// reached when there is work to do. Backoff is cleared by ClearStall when
			// the scan succeeds with no stalls and confirms all objects are in the target state.
			dirty = true;
		}

		public void RegisterStall(AutomaticStateTransition st, DateTime nowUtc)
		{
			if (st == null || string.IsNullOrWhiteSpace(st.ArrayElementGuid)) return;
			// A repeated stall restarts the 24-hour window from the newer time rather than
			// extending the old end.
			backoffUntilByGuid[st.ArrayElementGuid] = nowUtc.AddHours(StallBackoffHours);
			dirty = true;
		}

		public void ClearStall(AutomaticStateTransition st)
		{
			if (st == null || string.IsNullOrWhiteSpace(st.ArrayElementGuid)) return;
			if (backoffUntilByGuid.Remove(st.ArrayElementGuid))
				dirty = true;
		}

		/// <summary>
		/// If a force-run flag is set for this transition, consumes it (removes from in-memory
		/// set and queues the NVS key for deletion on next Flush).
		/// </summary>
		public void ClearForceIfSet(AutomaticStateTransition st)
		{
			if (st == null || string.IsNullOrWhiteSpace(st.ArrayElementGuid)) return;
			if (forcedGuids.Remove(st.ArrayElementGuid))
			{
				// Removal from NVS is deferred to Flush so the flag store is written at most once
				// per run.
				forcedToClear.Add(st.ArrayElementGuid);
				dirty = true;
			}
		}

		/// <summary>Returns the last successful run time for the given transition, or null.</summary>
		public DateTime? GetLastRunUtc(string arrayElementGuid)
		{
			if (!string.IsNullOrWhiteSpace(arrayElementGuid) &&
				lastRunByGuid.TryGetValue(arrayElementGuid, out DateTime dt))
				return dt;
			return null;
		}

		/// <summary>Returns the last recorded object count for the given transition, or null.</summary>
		public int? GetLastCount(string arrayElementGuid)
		{
			if (!string.IsNullOrWhiteSpace(arrayElementGuid) &&
				lastCountByGuid.TryGetValue(arrayElementGuid, out int count))
				return count;
			return null;
		}

		/// <summary>Returns true if a force-run flag is currently set for the given transition.</summary>
		public bool IsForced(string arrayElementGuid) =>
			!string.IsNullOrWhiteSpace(arrayElementGuid) && forcedGuids.Contains(arrayElementGuid);

		/// <summary>Returns the backoff-until time if the transition is stalled, or null if available.</summary>
		public DateTime? GetBackoffUntil(string arrayElementGuid)
		{
			if (!string.IsNullOrWhiteSpace(arrayElementGuid) &&
				backoffUntilByGuid.TryGetValue(arrayElementGuid, out DateTime dt))
				return dt;
			return null;
		}

		/// <summary>
		/// Computes the next scheduled run time for the given transition.
		/// Returns null if the next time cannot be determined.
		/// </summary>
		public DateTime? GetNextRunUtc(AutomaticStateTransition st, DateTime nowUtc) =>
			ComputeNextRunUtc(st, GetLastRunUtc(st?.ArrayElementGuid), nowUtc);

		/// <summary>
		/// Static form of GetNextRunUtc for callers that already hold a lastRunUtc value
		/// and do not need the full store instance.
		/// </summary>
		public static DateTime? ComputeNextRunUtc(AutomaticStateTransition st, DateTime? lastRunUtc, DateTime nowUtc)
		{
			if (st == null) return null;
			switch (st.ScheduleType)
			{
				case ScheduleType.EveryXHours:
					// Without a first run there is no base time, so no next run is reported even
					// though ShouldRun would run it now.
					if (st.RepeatEveryHours <= 0 || lastRunUtc == null) return null;
					return lastRunUtc.Value.AddHours(st.RepeatEveryHours);

				case ScheduleType.Cron:
					// Before a first run the next cron occurrence is counted from now.
					return CronScheduler.GetNextOccurrence(st.CronExpression, lastRunUtc ?? nowUtc);

				default:
					return null;
			}
		}

		public void Flush()
		{
			if (!dirty) return;
			try
			{
				var nvs = new NamedValuesClass();
				// Only transitions with a last run are written; a backoff or count without a last
				// run is never persisted.
				foreach (var kv in lastRunByGuid)
				{
					string val = kv.Value.ToString("yyyy.MM.dd-HH.mm.ss.ffff", CultureInfo.InvariantCulture);
					bool hasBackoff = backoffUntilByGuid.TryGetValue(kv.Key, out DateTime backoffUntil);
					bool hasCount = lastCountByGuid.TryGetValue(kv.Key, out int count);
					// The count slot is kept as 0 when only a backoff exists, so the backoff stays
					// in the third field where Load expects it.
					if (hasCount || hasBackoff)
						val = val + ";" + (hasCount ? count : 0).ToString(CultureInfo.InvariantCulture);
					if (hasBackoff)
						val = val + ";" + backoffUntil.ToString("yyyy.MM.dd-HH.mm.ss.ffff", CultureInfo.InvariantCulture);
					nvs.set_Value(kv.Key, val);
				}
				// SetNamedValues writes the whole set built above in one call.
				vault.NamedValueStorageOperations.SetNamedValues(
					MFNamedValueType.MFConfigurationValue,
					"MFiles.ConsultingPropertyCalculator.StateTransition",
					nvs);

				// Clear force flags that were consumed during this run.
				if (forcedToClear.Count > 0)
				{
					var toRemove = new StringsClass();
					foreach (string guid in forcedToClear)
						toRemove.Add(-1, guid);
					vault.NamedValueStorageOperations.RemoveNamedValues(
						MFNamedValueType.MFConfigurationValue,
						"MFiles.ConsultingPropertyCalculator.StateTransitionForce",
						toRemove);
					// Cleared only after the removal call returns; an exception keeps these keys
					// and dirty set for the next Flush.
					forcedToClear.Clear();
				}

				// On failure dirty stays true, so the next Flush writes everything again.
				dirty = false;
			}
			catch (Exception ex)
			{
				logger.Warn($"Failed to persist state transition schedule state to NVS: {ex.Message}");
			}
		}

		/// <summary>
		/// Sets a force-run flag for the given transition GUID in NVS.
		/// Supersedes the schedule on the next automation run; cleared automatically after execution.
		/// </summary>
		public static void RequestForceRun(Vault vault, string arrayElementGuid)
		{
			if (vault == null || string.IsNullOrWhiteSpace(arrayElementGuid)) return;
			var logger = PcLog.GetLogger(typeof(StateTransitionScheduleStore));
			try
			{
				NamedValues nvs;
				try
				{
					// Reads the current flags first so that setting this one rewrites the others
					// alongside it.
					nvs = vault.NamedValueStorageOperations.GetNamedValues(
						MFNamedValueType.MFConfigurationValue,
						"MFiles.ConsultingPropertyCalculator.StateTransitionForce");
				}
				catch { nvs = new NamedValuesClass(); }
				// The value itself is never read; the key existing is the flag.
				nvs.set_Value(arrayElementGuid, "1");
				vault.NamedValueStorageOperations.SetNamedValues(
					MFNamedValueType.MFConfigurationValue,
					"MFiles.ConsultingPropertyCalculator.StateTransitionForce",
					nvs);
			}
			catch (Exception ex)
			{
				logger.Warn($"Failed to persist state transition force-run flag: {ex.Message}");
			}
		}
	}
}
