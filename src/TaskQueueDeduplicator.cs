using MFiles.VAF.AppTasks;
using MFiles.VAF.Configuration;
using MFiles.VAF.Configuration.Logging;
using MFiles.VAF.Extensions;
using MFilesAPI;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ConsultingPropertyCalculator
{
    /// <summary>
    /// Removes superseded, equivalent task instances from the related-object update queue.
    ///
    /// A bulk edit on a related object enqueues one update task per affected object. Several tasks for the same
    /// (ObjectTypeID, ObjectID) pair all recompute the same final state, so only one of them is kept.
    /// </summary>
    public class TaskQueueDeduplicator
    {
        #region Configuration

        private const int BatchSize = 5000;
        private const int MaxDistinctObjects = 100000;

        private const string CoalescedDetails = "Coalesced: a newer or equivalent related-object update supersedes this one.";

        #endregion

        #region Fields

        private readonly Vault vault;
        private readonly string queueId;
        private readonly string updateTaskType;
        private readonly TaskCanceller canceller;

        #endregion

        #region Constructor

        public TaskQueueDeduplicator(Vault vault, TaskManagerEx<Configuration> taskManager, string queueId, string updateTaskType)
        {
            this.vault = vault;
            this.queueId = queueId;
            this.updateTaskType = updateTaskType;
            this.canceller = new TaskCanceller(vault, taskManager);
        }

        #endregion

        #region Public API

        /// <summary>
        /// Scans all current tasks in the related-object update queue, identifies duplicates for the same
        /// (ObjectTypeID, ObjectID) pair, and cancels all but the best representative for each group.
        /// Returns a structured <see cref="DeduplicationResult"/> for caller verification.
        /// </summary>
        public DeduplicationResult DeduplicateWaitingTasks()
        {
            // Only waiting tasks are listed; a task in progress is never cancelled as a duplicate.
            var taskIds = TaskHelper.GetTaskIDs(this.vault, this.queueId, MFTaskState.MFTaskStateWaiting);

            // Zero or one task cannot contain a duplicate, so the scan is skipped and a zero
            // result is returned.
            if (taskIds == null || taskIds.Count <= 1)
            {
                return DeduplicationResult.Completed(cancelledCount: 0, remainingDuplicateCount: 0);
            }

            // Materialize the query-owned snapshot first. The COM Strings collection must not outlive its unmanaged communicator.
            var allTaskIds = new List<string>(taskIds.Count);
            foreach (string taskId in taskIds)
            {
                allTaskIds.Add(taskId);
            }

            var tasksByObject = new Dictionary<string, List<TaskRef>>(StringComparer.Ordinal);
            bool hitDistinctCap = false;

            // Tasks are fetched in slices of BatchSize; with 12000 IDs the slices are 0-4999,
            // 5000-9999 and 10000-11999.
            for (int i = 0; i < allTaskIds.Count; i += BatchSize)
            {
                var batch = allTaskIds.GetRange(i, Math.Min(BatchSize, allTaskIds.Count - i));

                foreach (ApplicationTaskInfo taskInfo in TaskHelper.GetTasks(this.vault, batch))
                {
                    TaskInfo<UpdateObjectTaskDirective> typedInfo;
                    try
                    {
                        // Tasks whose directive cannot be read as UpdateObjectTaskDirective throw
                        // here and are left untouched in the queue.
                        typedInfo = new TaskInfo<UpdateObjectTaskDirective>(taskInfo);
                    }
                    catch
                    {
                        // Task does not have UpdateObjectTaskDirective (may be a retry or different type) - skip it.
                        continue;
                    }

                    // Only tasks of the configured update type are grouped, even if other types
                    // share the queue.
                    if (typedInfo.TaskType != this.updateTaskType) continue;

                    UpdateObjectTaskDirective directive = typedInfo.Directive;
                    if (directive == null) continue;

                    // The key joins type and object ID with a comma so that type 1, object 23 and
                    // type 12, object 3 stay distinct ("1,23" vs "12,3").
                    string key = directive.ObjectTypeID + "," + directive.ObjectID;
                    if (!tasksByObject.TryGetValue(key, out List<TaskRef> group))
                    {
                        // Once MaxDistinctObjects groups exist, tasks for new objects are not
                        // tracked, but tasks for objects already grouped are still added.
                        if (tasksByObject.Count >= MaxDistinctObjects)
                        {
                            // Cap reached - remaining unseen tasks are left in place.
                            hitDistinctCap = true;
                            continue;
                        }
                        group = new List<TaskRef>();
                        tasksByObject[key] = group;
                    }
                    group.Add(new TaskRef(typedInfo.TaskId, directive.TriggerMode, typedInfo.ActivationTime));
                }
            }

            // Collect IDs of duplicates to cancel:
            // Per (ObjectTypeID, ObjectID) group: if more than one task exists  we cancel all except the best.
            // Best selection: prefer TriggerMode=true. If none, any TriggerMode=false task qualifies. Within the chosen tier, pick the earliest ActivationTime.
            // Tasks with FALSE TriggerMode are as valid as TriggerMode=true tasks for queue
            // deduplication, so if no TRUE tasks exist we still cancel FALSE duplicates - recomputing the same
            // final state from the same object later adds no value.
            var cancelIds = new List<string>();
            int cancelled = 0;
            int remainingDuplicates = 0;

            foreach (var group in tasksByObject.Values)
            {
                // A single task for an object has nothing to supersede it and is always kept.
                if (group.Count <= 1) continue;

                bool hasTriggerMode = group.Exists(t => t.TriggerMode);
                int bestIndex = -1;

                for (int j = 0; j < group.Count; j++)
                {
                    // When any task in the group has TriggerMode set, only those compete;
                    // otherwise every task is a candidate.
                    bool wantsTrigger = !hasTriggerMode || group[j].TriggerMode;
                    if (!wantsTrigger) continue;
                    // Strict less-than keeps the first-seen task when activation times are equal.
                    if (bestIndex < 0 || group[j].ActivationTime < group[bestIndex].ActivationTime)
                        bestIndex = j;
                }

                // bestIndex is always set here because the group has at least one candidate, so
                // exactly one task per group survives.
                for (int j = 0; j < group.Count; j++)
                {
                    if (j == bestIndex) continue;
                    cancelIds.Add(group[j].TaskId);

                    // Cancellation is flushed every BatchSize IDs to keep each cancel call
                    // bounded; the list is cleared so no ID is sent twice.
                    if (cancelIds.Count >= BatchSize)
                    {
                        CancelResult batchResult = this.canceller.Cancel(cancelIds, CoalescedDetails);
                        cancelled += batchResult.Cancelled;
                        remainingDuplicates += batchResult.Remaining;
                        cancelIds.Clear();
                    }
                }
            }

            // Flushes the leftover IDs, which may be an empty list when every group had a single
            // task or the last batch was exact.
            CancelResult finalResult = this.canceller.Cancel(cancelIds, CoalescedDetails);
            cancelled += finalResult.Cancelled;
            remainingDuplicates += finalResult.Remaining;

            if (cancelled > 0)
            {
                Logger.Info($"Deduplicated related-object update queue: cancelled {cancelled} duplicate task(s).");
            }

            if (remainingDuplicates > 0)
            {
                Logger.Warn($"Deduplication left {remainingDuplicates} duplicate task(s) uncancelled due to transient database lock contention; they remain in the queue and will be retried on a later pass.");
            }

            if (hitDistinctCap)
            {
                Logger.Info($"Dedup distinct-object cap ({MaxDistinctObjects}) reached; remaining unique objects will be handled on a later pass.");
            }

            return DeduplicationResult.Completed(cancelledCount: cancelled, remainingDuplicateCount: remainingDuplicates);
        }

        #endregion

        #region Logger

        private static readonly ILogger Logger = PcLog.GetLogger(typeof(TaskQueueDeduplicator));

        #endregion

        #region Helper Types

        /// <summary>
        /// Holds only the fields needed to pick the survivor, so full task info is not kept for
        /// every queued task.
        /// </summary>
        private struct TaskRef
        {
            public readonly string TaskId;
            public readonly bool TriggerMode;
            public readonly DateTime ActivationTime;

            public TaskRef(string taskId, bool triggerMode, DateTime activationTime)
            {
                TaskId = taskId;
                TriggerMode = triggerMode;
                ActivationTime = activationTime;
            }
        }

        #endregion
    }

    /// <summary>
    /// Structured result returned by <see cref="TaskQueueDeduplicator.DeduplicateWaitingTasks"/> so callers can
    /// log meaningful metrics without re-scanning the queue.
    /// </summary>
    public readonly struct DeduplicationResult
    {
        #region Properties

        /// <summary>Number of tasks successfully cancelled in this pass.</summary>
        public int CancelledCount { get; }

        /// <summary>
        /// Number of duplicate tasks that could not be cancelled due to transient contention; they remain in the
        /// queue and will be retried on a later pass.
        /// </summary>
        public int RemainingDuplicateCount { get; }

        #endregion

        #region Constructor

        private DeduplicationResult(int cancelledCount, int remainingDuplicateCount)
        {
            CancelledCount = cancelledCount;
            RemainingDuplicateCount = remainingDuplicateCount;
        }

        public static DeduplicationResult Completed(int cancelledCount, int remainingDuplicateCount) =>
            new DeduplicationResult(cancelledCount, remainingDuplicateCount);

        #endregion
    }
}
