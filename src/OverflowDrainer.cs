using System;
using System.Collections.Generic;
using System.Linq;
using MFiles.VAF.Configuration.Logging;
using MFiles.VAF.Common;
using MFilesAPI;

namespace ConsultingPropertyCalculator
{
	/// <summary>
	/// Processes entries held in the overflow chains: the fresh chain first, then the retry chain,
	/// oldest segment first and within a segment in batches.
	///
	/// Segments that have been fully processed are deleted. Entries that fail are rescheduled on
	/// the retry chain with backoff, or recorded as dead letters once the retry limits are reached.
	/// </summary>
	public class OverflowDrainer
	{
		private static readonly MFiles.VAF.Configuration.Logging.ILogger Logger = PcLog.GetLogger(typeof(OverflowDrainer));

		const int DrainBatchSize = 500;

		/// <summary>
		/// Upper bound on objects processed in one run.
		/// </summary>
		const int MaxObjectsPerRun = 500;

		/// <summary>
		/// Objects already handled in the current invocation. Reset at the start of each drain.
		/// </summary>
		int drainedThisRun;

		readonly Vault vault;
		readonly Configuration configuration;
		readonly ObjectUpdater updater;

		public OverflowDrainer(Vault vault, Configuration configuration)
		{
			this.vault = vault;
			this.configuration = configuration;
			this.updater = new ObjectUpdater(vault, configuration);
		}

		/// <summary>
		/// Drains up to <see cref="MaxObjectsPerRun"/> objects from the chains, unless the overflow
		/// control state says draining is paused.
		/// </summary>
		public OverflowDrainSummary Drain(Action<int, string> reportProgress = null)
		{
			var summary = new OverflowDrainSummary();
			// The per-run cap is shared by both chains, so the counter must be reset before
			// draining starts.
			drainedThisRun = 0;

			DateTime now = DateTime.UtcNow;
			var fresh = OverflowStore.Fresh(vault);
			var retry = OverflowStore.Retry(vault);

			reportProgress?.Invoke(82, "Draining overflow buffer...");

			OverflowControlSnapshot control = OverflowStore.ReadControlSnapshot(vault);
			if (control.Paused)
			{
				summary.Paused = true;
				summary.RemainingSegments = control.TotalSegmentCount;
				return summary;
			}

			// When there is nothing left to drain, the full flag is cleared so that new work can
			// be buffered again.
			if (control.BothChainsEmpty)
			{
				summary.RemainingSegments = 0;
				if (control.Full)
					OverflowStore.SetFull(vault, false);
				return summary;
			}

			try
			{
				DrainChain(fresh, retry, isRetryChain: false, now, summary, reportProgress);
				// The retry chain is drained only with the cap left over after the fresh chain.
				if (drainedThisRun < MaxObjectsPerRun)
					DrainChain(retry, retry, isRetryChain: true, now, summary, reportProgress);

				// Compact both chains once the segment count gets high.
				if (OverflowStore.ReadControlSnapshot(vault).TotalSegmentCount >= 9)
				{
					fresh.Compact(1);
					retry.Compact(1);
				}
			}
			catch (Exception ex)
			{
				Logger.Error(ex, $"Overflow drain failed: {ex.Message}");
			}

			// The remaining count is read again after draining, including after a caught failure,
			// so the summary and the full flag reflect what is actually left.
			OverflowControlSnapshot afterControl = OverflowStore.ReadControlSnapshot(vault);
			summary.RemainingSegments = afterControl.TotalSegmentCount;
			// The full flag is cleared only once fewer than 10 segments remain, which leaves a
			// margin below the compaction threshold of 9.
			if (summary.RemainingSegments < 10 && afterControl.Full)
				OverflowStore.SetFull(vault, false);
			return summary;
		}

		/// <summary>
		/// Drains one chain oldest-first. Only the retry chain checks due times: it stops at its
		/// first entry that is not yet due. The head offset is saved after every batch.
		/// If failed entries cannot be appended to the retry chain, or appending them changed the
		/// retry chain that is being drained, the chain is left as it is and a later run resumes it.
		/// </summary>
		private void DrainChain(OverflowStore store, OverflowStore retryStore, bool isRetryChain, DateTime now, OverflowDrainSummary summary, Action<int, string> reportProgress)
		{
			while (drainedThisRun < MaxObjectsPerRun)
			{
				OverflowSegment segment = store.PeekOldest();
				if (segment == null)
					break;

				List<OverflowEntry> entries = segment.Entries;
				int offset = store.GetHeadOffset();
				// A segment whose head offset is already past its last entry is finished, so it is
				// deleted without processing.
				if (entries == null || offset >= entries.Count)
				{
					store.DeleteOldest(segment.Index);
					continue;
				}

				bool stopChain = false;
				bool haltChainProcessing = false;
				while (offset < entries.Count && drainedThisRun < MaxObjectsPerRun)
				{
					// Example: with 480 objects already drained this run, the next batch holds at
					// most 20 entries.
					int budget = Math.Min(DrainBatchSize, MaxObjectsPerRun - drainedThisRun);
					var batch = new List<OverflowEntry>(budget);
					int index = offset;
					while (index < entries.Count && batch.Count < budget)
					{
						OverflowEntry entry = entries[index];
						// Retry segments are appended sorted by due time, so the first entry that
						// is not due ends the chain for this run.
						if (isRetryChain && !entry.IsDue(now))
						{
							stopChain = true;
							break;
						}
						batch.Add(entry);
						index++;
					}

					if (batch.Count == 0)
						break;

					var reschedule = new List<OverflowEntry>();
					ProcessBatch(batch, retryStore, now, summary, reschedule, isRetryChain, reportProgress);
					// Entries that failed still count toward the run cap, so a failing segment
					// cannot keep a run going forever.
					drainedThisRun += batch.Count;

					if (reschedule.Count > 0)
					{
						bool appended = AppendRetryOrCompact(retryStore, reschedule, out bool retryChainMutated);
						// This check comes before the append result, because compaction may have
						// shifted offsets even when the append failed.
						if (isRetryChain && retryChainMutated)
						{
							// The offsets into the retry chain may no longer refer to the entries
							// being drained.
							haltChainProcessing = true;
							break;
						}

						// The head offset is not saved here, so the failed batch is processed
						// again on a later run instead of being lost.
						if (!appended)
						{
							Logger.Warn($"Overflow retry chain is full; leaving {reschedule.Count} failed entr(y/ies) at their current position in segment {segment.Index} for a later run.");
							haltChainProcessing = true;
							break;
						}
					}

					offset = index;
					// The offset is saved after each batch, so a crash repeats at most one batch.
					store.SaveHeadOffset(segment.Index, offset);
					reportProgress?.Invoke(85, string.Format("Draining overflow buffer: {0} updated, {1} rescheduled ({2} chain)",
						summary.Updated, summary.Rescheduled, isRetryChain ? "retry" : "fresh"));

					if (stopChain) break;
				}

				if (haltChainProcessing)
					break;

				if (offset >= entries.Count)
					store.DeleteOldest(segment.Index);
				else if (stopChain)
					break;
			}
		}

		/// <summary>
		/// Processes one batch of segment entries through the normal rule pipeline. Trigger-mode and
		/// normal-mode entries are separated because the save semantics differ. Objects that cannot
		/// be constructed, are checked out or errored are passed to the retry/dead-letter policy.
		/// </summary>
		private void ProcessBatch(List<OverflowEntry> batch, OverflowStore retryStore, DateTime now, OverflowDrainSummary summary, List<OverflowEntry> reschedule, bool isRetryChain, Action<int, string> reportProgress)
		{
			foreach (bool triggerMode in new[] { false, true })
			{
				var group = batch.Where(e => e.TriggerMode == triggerMode).ToList();
				if (group.Count == 0)
					continue;

				var objects = new List<ObjVerEx>(group.Count);
				var byId = new Dictionary<string, OverflowEntry>(StringComparer.Ordinal);
				foreach (OverflowEntry entry in group)
				{
					try
					{
						// Version -1 asks for the latest version of the object.
						objects.Add(new ObjVerEx(vault, entry.TypeId, entry.ObjectId, -1));
						// The key maps failed objects back to their entry. A duplicate type and id
						// in one group keeps only the last entry.
						byId[Key(entry.TypeId, entry.ObjectId)] = entry;
					}
					catch (Exception ex)
					{
						RegisterEntryFailure(entry, now, summary, reschedule, " Could not construct object reference: " + ex.Message);
						Logger.Warn($"Overflow entry ({entry.TypeId}, {entry.ObjectId}) could not be constructed; rescheduling. {ex.Message}");
					}
				}

				if (objects.Count == 0)
					continue;

				string chain = isRetryChain ? "retry" : "fresh";
				string mode = triggerMode ? "trigger" : "normal";
				ObjectUpdateBatchResult result = updater.ApplyAndSaveBatch(
					objects,
					triggerMode,
					taskLauncher: null,
					reportProcessed: done => reportProgress?.Invoke(85,
						string.Format("Draining overflow buffer ({0}/{1}): object {2}/{3} in current group", chain, mode, done, objects.Count)));

				summary.Updated += result.Updated;
				summary.Skipped += result.Skipped;
				summary.Gone += result.Gone;

				// Only checked-out and errored objects appear here; a failed object whose key is
				// missing, or was taken by its duplicate's failure, is not rescheduled.
				foreach (ObjVerEx obj in result.FailedObjects)
				{
					if (byId.Remove(Key(obj.ObjVer.Type, obj.ObjVer.ID), out OverflowEntry entry))
						RegisterEntryFailure(entry, now, summary, reschedule);
				}
			}
		}

		/// <summary>
		/// Applies the retry/dead-letter policy to one failed entry: re-schedule with backoff, or
		/// record it in the dead-letter store once the limits are reached.
		/// </summary>
		private void RegisterEntryFailure(OverflowEntry entry, DateTime now, OverflowDrainSummary summary, List<OverflowEntry> reschedule, string reason = "")
		{
			RetryOutcome outcome = RetryPolicy.RegisterFailure(
				entry.AttemptCount,
				entry.FirstFailureUtc ?? default(DateTime),
				now,
				this.configuration?.Settings?.BackgroundUpdate);

			StatusReporter.LogError(
				string.Format("Overflow update failed (attempt {0}).{1}", outcome.AttemptCount, reason),
				null,
				string.Format("Overflow ({0},{1})", entry.TypeId, entry.ObjectId));

			if (outcome.Decision == RetryDecision.DeadLetter)
			{
				// The dead-letter record is capped at 10000 entries unless the configuration sets
				// a limit.
				int cap = this.configuration?.Settings?.BackgroundUpdate?.MaxDeadLetterEntries ?? 10000;
				DeadLetterStore.Record(this.vault, entry.TypeId, entry.ObjectId,
					string.Format("Gave up after {0} attempts since {1:u} (overflow drain).", outcome.AttemptCount, outcome.FirstFailureUtc), cap);
				summary.DeadLettered++;
			}
			else
			{
				entry.AttemptCount = outcome.AttemptCount;
				entry.FirstFailureUtc = outcome.FirstFailureUtc;
				entry.NextAttemptUtc = outcome.NextAttemptUtc;
				reschedule.Add(entry);
				summary.Rescheduled++;
			}
		}

		/// <summary>
		/// Appends re-scheduled entries as one new segment on the retry chain, ordered by due time;
		/// if that fails, compacts the chain once and tries again. Returns false when the entries
		/// still could not be appended; they then stay in their current segment for a later run.
		/// </summary>
		private bool AppendRetryOrCompact(OverflowStore retryStore, List<OverflowEntry> reschedule, out bool chainMutated)
		{
			chainMutated = false;
			// Entries are sorted by due time because the retry drain stops at the first entry that
			// is not due.
			reschedule.Sort((a, b) => a.NextAttemptUtcTicks.CompareTo(b.NextAttemptUtcTicks));
			if (retryStore.AppendSegment(reschedule))
				return true;

			// Only one compaction is tried. The mutation flag tells the caller whether its offsets
			// are still valid.
			chainMutated = retryStore.Compact(1);
			return retryStore.AppendSegment(reschedule);
		}

		private static string Key(int typeId, int objectId)
		{
			return typeId.ToString() + "," + objectId.ToString();
		}
	}

	/// <summary>
	/// Result of one overflow drain run. <see cref="DidWork"/> tells whether anything was processed.
	/// </summary>
	public class OverflowDrainSummary
	{
		public int Updated { get; set; }
		public int Skipped { get; set; }

		/// <summary>
		/// Entries that failed and were rescheduled on the retry chain with backoff.
		/// </summary>
		public int Rescheduled { get; set; }
		public int DeadLettered { get; set; }
		/// <summary>
		/// Objects that no longer existed when the drain reached them.
		/// </summary>
		public int Gone { get; set; }
		public bool Paused { get; set; }
		public int RemainingSegments { get; set; }
		/// <summary>
		/// Every drained entry falls into exactly one of these counters, so a run that drained
		/// nothing reports no work done.
		/// </summary>
		public int TotalProcessed => Updated + Skipped + Rescheduled + DeadLettered + Gone;
		public bool DidWork => TotalProcessed > 0;
	}
}
