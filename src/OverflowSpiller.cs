/*
 * Moves excess related-object update tasks out of a hot task queue into two persisted overflow
 * chains, fresh and retry, once more tasks wait than a fixed cap. SpillExcess reads the queue,
 * keeps parsed update tasks that carry a directive, sorts them oldest-first and treats all but the
 * newest 2000 as excess. Those are cut into segments of up to 10000 entries and appended under a
 * 10-segment budget shared by both chains. After each segment persists, its task ids are queued
 * for cancellation in the hot queue. With no free segment, the excess is either cancelled and
 * dropped or left in place with the store's full flag set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MFiles.VAF.Configuration.Logging;
using MFiles.VAF.Extensions;
using MFilesAPI;

namespace ConsultingPropertyCalculator
{
    public class OverflowSpiller
    {
        /// <summary>
        /// Queued cancellations are sent once the list holds at least this many ids; DropExcess
        /// sends chunks of at most this many.
        /// </summary>
        private const int CancelBatchSize = 5000;

        /// <summary>
        /// Only this many dropped objects are named in the log; the rest appear as a count.
        /// </summary>
        private const int DroppedSampleSize = 100;

        /// <summary>
        /// Number of tasks left in the hot queue; only the oldest tasks beyond it are spilled or
        /// dropped.
        /// </summary>
        private const int HotQueueCap = 2000;

        /// <summary>
        /// Limit on fresh and retry segments combined.
        /// </summary>
        private const int OverflowMaxSegments = 10;

        /// <summary>
        /// Used only in log text; it equals 10 segments of 10000 entries.
        /// </summary>
        private const int MaxTrackedObjects = 100000;

        private const int SegmentMaxEntries = 10000;

        private readonly Vault vault;

        private readonly string queueId;

        private readonly string updateTaskType;

        private readonly TaskCanceller canceller;

        public OverflowSpiller(Vault vault, TaskManagerEx<Configuration> taskManager, string queueId, string updateTaskType)
        {
            this.vault = vault;
            this.queueId = queueId;
            this.updateTaskType = updateTaskType;
            this.canceller = new TaskCanceller(vault, taskManager);
        }

        /// <summary>
        /// Returns None when the queue is at or below the cap, Full when the excess is blocked,
        /// Dropped under the drop policy, and otherwise Spilled with the number of tasks moved.
        /// </summary>
        public SpillResult SpillExcess(OverflowFullBehavior behavior)
        {
            DateTime now = DateTime.UtcNow;

            HotQueueReader.HotQueueTasks tasks = HotQueueReader.Fetch(this.vault, this.queueId, HotQueueCap);
            if (tasks.WaitingCount <= HotQueueCap)
                return SpillResult.None;

            var candidates = new List<SpillCandidate>();
            foreach (var t in tasks.Tasks)
            {
                // Unparsed tasks, other task types and tasks without a directive cannot become
                // entries, so they stay in the hot queue and do not count toward the excess.
                if (!t.IsParsed) continue;
                if (t.Parsed.TaskType != this.updateTaskType) continue;
                var dir = t.Parsed.Directive;
                if (dir == null) continue;
                candidates.Add(new SpillCandidate(t.Parsed.TaskId, t.Parsed.ActivationTime, dir));
            }

            // Checked again after filtering: 2500 waiting tasks with only 1800 qualifying still
            // returns None.
            if (candidates.Count <= HotQueueCap)
                return SpillResult.None;

            var fresh = OverflowStore.Fresh(this.vault);
            var retry = OverflowStore.Retry(this.vault);
            int used = fresh.SegmentCount() + retry.SegmentCount();
            int budget = OverflowMaxSegments - used;

            // With no free segment, both chains are compacted and the budget is recomputed before
            // giving up.
            if (budget <= 0)
            {
                fresh.Compact(1);
                retry.Compact(1);
                used = fresh.SegmentCount() + retry.SegmentCount();
                budget = OverflowMaxSegments - used;
            }

            if (budget <= 0)
            {
                // Oldest first, so the tasks kept in the hot queue are the newest 2000; with 2600
                // candidates the first 600 are excess.
                candidates.Sort((a, b) => a.ActivationTime.CompareTo(b.ActivationTime));
                // Only the oldest part above the cap counts as excess.
                var excess = candidates.GetRange(0, candidates.Count - HotQueueCap);
                if (behavior == OverflowFullBehavior.DropExcessUpdates)
                    return DropExcess(excess, used);

                // The full flag is written only when it changes.
                if (!OverflowStore.IsFull(this.vault))
                    OverflowStore.SetFull(this.vault, true);
                string msg = $"Overflow buffer is full ({used} of {OverflowMaxSegments} segments, " +
                             $"{MaxTrackedObjects:N0} objects). Blocking new related-object updates until it drains; " +
                             $"{excess.Count} excess task(s) remain in the hot queue.";
                Logger.Error($"{msg}");
                return SpillResult.Full;
            }

            // Room exists again, so a full flag left from an earlier call is cleared.
            if (OverflowStore.IsFull(this.vault))
                OverflowStore.SetFull(this.vault, false);

            int hotTotal = candidates.Count;
            int perSegment = SegmentMaxEntries;
            // A budget of 3 segments gives room for 30000 entries; cappedByCapacity compares the
            // whole qualifying count, not just the batch, against that.
            int overflowCapacity = budget * perSegment;
            bool cappedByCapacity = hotTotal > overflowCapacity;

            candidates.Sort((a, b) => a.ActivationTime.CompareTo(b.ActivationTime));
            var batch = candidates.GetRange(0, candidates.Count - HotQueueCap);

            var freshEntries = new List<OverflowEntry>();
            var freshTaskIds = new List<string>();
            var retryPairs = new List<(OverflowEntry Entry, string TaskId)>();

            foreach (var c in batch)
            {
                var d = c.Directive;
                // Directives with earlier attempts go to the retry chain with their attempt
                // history; a first-failure time at or before DateTime.MinValue is replaced by the
                // current time, and the next attempt is the task's activation time.
                if (d.AttemptCount > 0)
                {
                    retryPairs.Add((new OverflowEntry
                    {
                        TypeId = d.ObjectTypeID,
                        ObjectId = d.ObjectID,
                        TriggerMode = d.TriggerMode,
                        AttemptCount = d.AttemptCount,
                        FirstFailureUtc = d.FirstFailureUtc > DateTime.MinValue ? d.FirstFailureUtc : now,
                        NextAttemptUtc = c.ActivationTime
                    }, c.TaskId));
                }
                else
                {
                    // Fresh entries keep zero timestamps, so IsDue treats them as due at once.
                    freshEntries.Add(new OverflowEntry
                    {
                        TypeId = d.ObjectTypeID,
                        ObjectId = d.ObjectID,
                        TriggerMode = d.TriggerMode
                    });
                    freshTaskIds.Add(c.TaskId);
                }
            }

            // Retry entries are ordered by next attempt; pairing each entry with its task id keeps
            // the two lists aligned through the sort.
            retryPairs.Sort((a, b) => a.Entry.NextAttemptUtcTicks.CompareTo(b.Entry.NextAttemptUtcTicks));
            var retryEntries = retryPairs.Select(p => p.Entry).ToList();
            var retryTaskIds = retryPairs.Select(p => p.TaskId).ToList();

            // Fresh spills first and shares this budget, so it can use every segment and leave the
            // retry chain none.
            int segmentsRemaining = budget;
            var cancelIds = new List<string>();
            int spilled = 0;
            int duplicated = 0;

            spilled += SpillChain(fresh, freshEntries, freshTaskIds, ref segmentsRemaining, cancelIds, ref duplicated);
            spilled += SpillChain(retry, retryEntries, retryTaskIds, ref segmentsRemaining, cancelIds, ref duplicated);

            // Ids still queued after both chains are cancelled here; any the canceller reports as
            // remaining were persisted yet stay in the hot queue.
            duplicated += CancelBatch(cancelIds);

            if (spilled > 0)
            {
                string msg = $"Spilled {spilled} related-object update task(s) into the cold overflow buffer " +
                             $"({freshEntries.Count} fresh, {retryEntries.Count} retrying).";
                Logger.Info($"{msg}");
            }
            if (duplicated > 0)
            {
                Logger.Error($"Overflow spill persisted {duplicated} task(s) to the cold buffer but could not cancel their hot-queue copies after all retries (persistent database lock contention). These objects now exist in both the cold buffer and the hot queue and will be processed twice: an idempotent no-op for non-trigger updates, a redundant extra version in trigger mode. No work is lost.");
            }

            // The result is marked as capped when capacity was short or the spill used the last
            // free segment.
            bool overflowFilled = cappedByCapacity || segmentsRemaining <= 0;

            return SpillResult.Spilled(spilled, overflowFilled);
        }

        /// <summary>
        /// Appends consecutive slices of at most 10000 entries until the entries or the segment
        /// budget run out, or an append fails. Task ids are queued for cancellation only after
        /// their segment persists, so a failed append leaves those tasks in the hot queue. For
        /// example, 25000 entries with a budget of 2 append two segments, spill 20000 and leave
        /// 5000.
        /// </summary>
        private int SpillChain(
            OverflowStore store,
            List<OverflowEntry> entries,
            List<string> taskIds,
            ref int segmentBudget,
            List<string> idsToCancel,
            ref int duplicated)
        {
            int spilled = 0;
            int perSegment = SegmentMaxEntries;

            for (int start = 0; start < entries.Count && segmentBudget > 0; start += perSegment)
            {
                int take = Math.Min(perSegment, entries.Count - start);
                var segEntries = entries.GetRange(start, take);

                // On a false result the chain stops here; tasks from later slices are not
                // cancelled and stay queued.
                bool persisted = store.AppendSegment(segEntries);
                if (!persisted)
                {
                    Logger.Warn($"Failed to append overflow segment; stopping spill after {spilled} task(s) on this chain. Remaining tasks stay in the hot queue.");
                    break;
                }

                segmentBudget--;
                for (int i = 0; i < take; i++)
                    idsToCancel.Add(taskIds[start + i]);
                spilled += take;

                // The list is flushed when it reaches the threshold, and can exceed it because a
                // whole segment of ids is added at once.
                if (idsToCancel.Count >= CancelBatchSize)
                {
                    duplicated += CancelBatch(idsToCancel);
                    idsToCancel.Clear();
                }
            }

            return spilled;
        }

        /// <summary>
        /// Returns how many ids the canceller reports as remaining, which the caller counts as
        /// duplicated.
        /// </summary>
        private int CancelBatch(List<string> ids)
            => this.canceller.Cancel(ids, "Moved to the cold overflow buffer to keep the hot queue bounded.").Remaining;

        /// <summary>
        /// Cancels every excess task without persisting it, names up to 100 of them in an error
        /// log, and clears the full flag because this policy never blocks. The canceller's
        /// remaining count is not used here.
        /// </summary>
        private SpillResult DropExcess(List<SpillCandidate> excess, int usedSegments)
        {
            if (OverflowStore.IsFull(this.vault))
                OverflowStore.SetFull(this.vault, false);

            var dropIds = new List<string>(excess.Count);
            var sample = new List<string>();
            foreach (var c in excess)
            {
                dropIds.Add(c.TaskId);
                if (sample.Count < DroppedSampleSize)
                    sample.Add(c.Directive.ObjectTypeID + "," + c.Directive.ObjectID);
            }

            // 12000 ids are cancelled as 5000, 5000 and 2000.
            for (int start = 0; start < dropIds.Count; start += CancelBatchSize)
            {
                int take = Math.Min(CancelBatchSize, dropIds.Count - start);
                CancelBatch(dropIds.GetRange(start, take));
            }

            string sampleText = string.Join("; ", sample);
            // The suffix gives the count of dropped objects left out of the sample.
            if (excess.Count > sample.Count)
                sampleText += $"; … (+{excess.Count - sample.Count} more)";

            string msg = $"Overflow buffer is full ({usedSegments} of {OverflowMaxSegments} segments, " +
                         $"{MaxTrackedObjects:N0} objects). Policy is DropExcessUpdates: dropped {excess.Count} excess " +
                         "related-object update(s) to keep the hot queue bounded. Dropped objects (type,id): " +
                         sampleText +
                         ". These objects are left un-recalculated until a later trigger or a full rescan.";
            Logger.Error($"{msg}");

            return SpillResult.Dropped(excess.Count);
        }

        private static readonly ILogger Logger = PcLog.GetLogger(typeof(OverflowSpiller));

        /// <summary>
        /// Task id, activation time and parsed directive of one qualifying hot-queue task, kept
        /// together so sorting keeps them aligned.
        /// </summary>
        private struct SpillCandidate
        {
            public readonly string TaskId;
            public readonly DateTime ActivationTime;
            public readonly UpdateObjectTaskDirective Directive;

            public SpillCandidate(string taskId, DateTime activationTime, UpdateObjectTaskDirective directive)
            {
                this.TaskId = taskId;
                this.ActivationTime = activationTime;
                this.Directive = directive;
            }
        }
    }

    /// <summary>
    /// Outcome of one spill call; BufferFull is set only by Full, and each factory sets at most one
    /// count.
    /// </summary>
    public readonly struct SpillResult
    {
        public static SpillResult None { get; } = new SpillResult(0, false, false, 0);
        public static SpillResult Full { get; } = new SpillResult(0, true, false, 0);

        public int SpilledCount { get; }
        public bool BufferFull { get; }
        public bool CappedByCapacity { get; }
        public int DroppedCount { get; }

        private SpillResult(int spilledCount, bool bufferFull, bool cappedByCapacity, int droppedCount)
        {
            this.SpilledCount = spilledCount;
            this.BufferFull = bufferFull;
            this.CappedByCapacity = cappedByCapacity;
            this.DroppedCount = droppedCount;
        }

        public static SpillResult Spilled(int count, bool cappedByCapacity)
            => new SpillResult(count, false, cappedByCapacity, 0);

        public static SpillResult Dropped(int count)
            => new SpillResult(0, false, false, count);
    }
}
