/*
 * Adds tasks to one VAF task queue through the task manager, translating each TaskType into the
 * task type name the queue expects. Before queuing, UpdateRelatedObject work is refused while the
 * overflow store reports full; that flag is read through a static cache shared by every instance,
 * so the store is queried at most once per five seconds unless reads fail. Queue errors are
 * logged, and a missing queue is turned into a user-facing InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using MFiles.VAF.AppTasks;
using MFiles.VAF.Extensions;
using MFilesAPI;
using NLog;

namespace ConsultingPropertyCalculator
{
    public class TaskLauncher
    {
        public enum TaskType
        {
            UpdateRelatedObject,
            CreateObject,
            StateTransition
        }

        private static readonly MFiles.VAF.Configuration.Logging.ILogger Logger = PcLog.GetLogger(typeof(TaskLauncher));

        private readonly Vault vault;
        private readonly TaskManagerEx<Configuration> taskManager;
        private readonly string queueId;

        /// <summary>
        /// Every TaskType needs an entry here; a value without one makes LaunchTask throw
        /// ArgumentException before anything is queued.
        /// </summary>
        private static readonly Dictionary<TaskType, string> TaskTypeNames = new Dictionary<TaskType, string>
        {
            { TaskType.UpdateRelatedObject, "UpdateRelatedObjectNow" },
            { TaskType.CreateObject, "CreateObjectsBO" },
            { TaskType.StateTransition, "StateTransitionTask" }
        };

        public TaskLauncher(Vault vault, TaskManagerEx<Configuration> taskManager, string queueId)
        {
            this.vault = vault;
            this.taskManager = taskManager;
            this.queueId = queueId;
        }

        /// <summary>
        /// Checks run in a fixed order (task manager present, name found, buffer not full) so no
        /// task is added when any check fails; activationTime is passed to AddTask unchanged, null
        /// included.
        /// </summary>
        public void LaunchTask(TaskDirective directive, TaskType taskType, DateTime? activationTime = null)
        {
            if (taskManager == null)
            {
                throw new InvalidOperationException("No valid Task Manager has been set.");
            }
            if (!TaskTypeNames.TryGetValue(taskType, out var taskTypeName))
            {
                throw new ArgumentException($"Unknown task type: {taskType}", nameof(taskType));
            }

            // When the property-calculation overflow buffer is full, block new
            // UpdateRelatedObject work. Only UpdateRelatedObject is gated — CreateObject and
            // StateTransition keep flowing (the buffer can still drain while those proceed).
            if (taskType == TaskType.UpdateRelatedObject && IsBufferFullCached())
            {
                // The cap in this message is the one the status report text shows.
                throw new InvalidOperationException(
                    $"Property calculation overflow buffer is full ({Constants.MaxOverflowObjects:N0} objects). " +
                    "The operation was blocked to keep vault performance stable — please retry once the calculation backlog has drained.");
            }

            // The "not found" filter is case-sensitive and must come before the general catch; it
            // wraps the original exception as the inner one, while every other error is rethrown
            // as it was.
            try
            {
                taskManager.AddTask(vault, queueId, taskTypeName, directive, activationTime);
            }
            catch (Exception ex) when (ex.Message.Contains("not found"))
            {
                Logger.Error($"Task queue '{queueId}' is not available. This can happen if the application hasn't fully initialized or in multi-server environments where background operations run on a different server.");
                throw new InvalidOperationException($"Background operation is not available. Please try again in a few moments, or disable 'Create In Background' option in the configuration. (Technical: Queue '{queueId}' not found)", ex);
            }
            catch (Exception ex)
            {
                Logger.Error($"Failed to add task. QueueId: {queueId}, TaskType: {taskTypeName}, Error: {ex.Message}");
                throw;
            }
        }

        // Short-lived cache so a burst of edits doesn't hit the DB for the flag each time.
        private static readonly object FullCacheLock = new object();
        private static DateTime _fullCachedAtUtc = DateTime.MinValue;
        private static bool _fullCached;
        /// <summary>
        /// Example: a read at t=0s returning true is reused for calls at t=4s; a call at t=5s reads
        /// the store again.
        /// </summary>
        private static readonly TimeSpan FullCacheTtl = TimeSpan.FromSeconds(5);

        /// <summary>
        /// The lock is released before the store read, so callers arriving after expiry may each
        /// read it; the last to finish sets the cached value.
        /// </summary>
        private bool IsBufferFullCached()
        {
            if (vault == null) return false;

            var now = DateTime.UtcNow;
            lock (FullCacheLock)
            {
                if (now - _fullCachedAtUtc < FullCacheTtl)
                {
                    return _fullCached;
                }
            }

            bool full;
            try
            {
                full = OverflowStore.IsFull(vault);
            }
            catch (Exception ex)
            {
                // Fail open: a DB hiccup must never block normal operation.
                Logger.Warn($"Failed to read overflow full flag; not blocking: {ex.Message}");
                // No cache entry is written on failure, so the next call reads the store again
                // instead of reusing the failed result.
                return false;
            }

            lock (FullCacheLock)
            {
                _fullCached = full;
                // The timestamp is the time taken before the read, so the five-second lifetime
                // counts from the start of the read.
                _fullCachedAtUtc = now;
            }

            return full;
        }
    }
}
