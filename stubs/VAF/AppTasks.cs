// Stand-in for the application framework's task queues (MFiles.VAF.AppTasks and TaskManagerEx):
// tasks wait in the vault's queues with their directive as JSON and run, one at a time, through
// the application's [TaskProcessor] methods when the host runs the queues.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using MFiles.VAF.AppTasks;
using MFilesAPI;
using Newtonsoft.Json;

namespace MFiles.VAF.AppTasks
{
    [DataContract]
    public class TaskDirective
    {
        [DataMember(EmitDefaultValue = false)]
        public int AttemptCount { get; set; }
    }

    public enum TransactionMode { Decoupled, Required }

    public class TaskProcessingJobStatus
    {
        public int PercentComplete { get; set; }
        public string Details { get; set; }
    }

    public interface ITaskProcessingJob
    {
        Vault Vault { get; }
        bool IsTaskCancellationRequested { get; }
        void Update(int? progress = null, string statusText = null);
    }

    public interface ITaskProcessingJob<out TDirective> : ITaskProcessingJob where TDirective : TaskDirective
    {
        TDirective Directive { get; }
    }

    internal class TaskProcessingJob<TDirective> : ITaskProcessingJob<TDirective> where TDirective : TaskDirective
    {
        private readonly ApplicationTaskInfo task;
        public TaskProcessingJob(Vault vault, ApplicationTaskInfo task, TDirective directive) { Vault = vault; this.task = task; Directive = directive; }
        public Vault Vault { get; }
        public TDirective Directive { get; }
        public bool IsTaskCancellationRequested => task.State == MFTaskState.MFTaskStateCanceled;
        /// <summary>
        /// Only the status text is kept in this stub, as the task's details; the progress argument
        /// is ignored, unlike the framework, which records the percentage in the task's status.
        /// </summary>
        public void Update(int? progress = null, string statusText = null)
        {
            if (statusText != null) task.Details = statusText;
        }
    }

    /// <summary>A task read with its directive as TDirective; reading a directive that is not JSON of that shape throws.</summary>
    public class TaskInfo<TDirective> where TDirective : TaskDirective
    {
        public TaskInfo(ApplicationTaskInfo info)
        {
            TaskId = info.TaskID;
            TaskType = info.TaskType;
            ActivationTime = info.ActivationTimeUtc;
            Directive = JsonConvert.DeserializeObject<TDirective>(info.DirectiveJson ?? "{}");
        }
        public string TaskId { get; }
        public string TaskType { get; }
        public DateTime ActivationTime { get; }
        public TDirective Directive { get; }
    }

    public static class TaskHelper
    {
        /// <summary>The IDs of a queue's tasks in the given states, oldest first.</summary>
        public static Strings GetTaskIDs(Vault vault, string queueId, params MFTaskState[] states)
        {
            lock (vault.Sync)
            {
                var ids = new Strings();
                foreach (var t in vault.Tasks.Where(t => t.QueueID == queueId && (states == null || states.Length == 0 || states.Contains(t.State))))
                    ids.Add(-1, t.TaskID);
                return ids;
            }
        }

        public static IEnumerable<ApplicationTaskInfo> GetTasks(Vault vault, List<string> taskIds)
        {
            lock (vault.Sync) return taskIds.Select(id => vault.Tasks.FirstOrDefault(t => t.TaskID == id)).Where(t => t != null).ToList();
        }
    }
}

namespace MFiles.VAF.Common
{
    [AttributeUsage(AttributeTargets.Field)]
    public class TaskQueueAttribute : Attribute
    {
        public MFTaskQueueProcessingBehavior Behavior { get; set; }
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class TaskProcessorAttribute : Attribute
    {
        public TaskProcessorAttribute(string queueId, string taskType) { QueueId = queueId; TaskType = taskType; }
        public string QueueId { get; }
        public string TaskType { get; }
        public TransactionMode TransactionMode { get; set; }
    }
}

namespace MFiles.VAF.Extensions
{
    using MFiles.VAF.Common;

    /// <summary>How one task ended, as the host reports it.</summary>
    public class TaskOutcome
    {
        public string QueueId { get; internal set; }
        public string TaskType { get; internal set; }
        public MFTaskState State { get; internal set; }
        public string Details { get; internal set; }
        public override string ToString() => $"{QueueId}/{TaskType}: {State.ToString().Replace("MFTaskState", "")} - {Details}";
    }

    public class TaskManagerEx<TConfiguration> where TConfiguration : class, new()
    {
        private readonly object application;
        private readonly Dictionary<(string, string), MethodInfo> processors = new Dictionary<(string, string), MethodInfo>();
        internal readonly Dictionary<(string, string), Func<TimeSpan?>> Recurring = new Dictionary<(string, string), Func<TimeSpan?>>();
        private long nextId;

        internal TaskManagerEx(object application)
        {
            this.application = application;
            foreach (var method in application.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                foreach (var attribute in method.GetCustomAttributes<TaskProcessorAttribute>())
                    processors[(attribute.QueueId, attribute.TaskType)] = method;
        }

        public void AddTask(Vault vault, string queueId, string taskType, TaskDirective directive = null, DateTime? activationTime = null)
        {
            lock (vault.Sync)
            {
                if (!processors.ContainsKey((queueId, taskType)))
                    throw new InvalidOperationException($"Task queue '{queueId}' with task type '{taskType}' not found.");
                vault.Tasks.Add(new ApplicationTaskInfo
                {
                    TaskID = $"{queueId}-{++nextId}",
                    QueueID = queueId,
                    TaskType = taskType,
                    State = MFTaskState.MFTaskStateWaiting,
                    ActivationTimeUtc = (activationTime ?? DateTime.UtcNow).ToUniversalTime(),
                    DirectiveJson = JsonConvert.SerializeObject(directive ?? new TaskDirective())
                });
            }
        }

        /// <summary>Cancels the tasks that still wait; returns the IDs that were cancelled.</summary>
        public string[] CancelWaitingTasks(Vault vault, List<string> taskIds, TaskProcessingJobStatus status = null)
        {
            lock (vault.Sync)
            {
                var cancelled = new List<string>();
                foreach (var task in vault.Tasks.Where(t => taskIds.Contains(t.TaskID) && t.State == MFTaskState.MFTaskStateWaiting))
                {
                    task.State = MFTaskState.MFTaskStateCanceled;
                    task.Details = status?.Details ?? "Cancelled.";
                    cancelled.Add(task.TaskID);
                }
                return cancelled.ToArray();
            }
        }

        /// <summary>
        /// Runs every task that is due, one at a time and oldest first, until none is due; a
        /// recurring operation that ran is queued again after its interval. At most maxTasks run.
        /// </summary>
        public List<TaskOutcome> RunDueTasks(Vault vault, DateTime? nowUtc = null, int maxTasks = 1000)
        {
            var outcomes = new List<TaskOutcome>();
            DateTime Now() => nowUtc ?? DateTime.UtcNow;
            while (outcomes.Count < maxTasks)
            {
                ApplicationTaskInfo task;
                lock (vault.Sync)
                {
                    task = vault.Tasks.Where(t => t.State == MFTaskState.MFTaskStateWaiting && t.ActivationTimeUtc <= Now())
                        .OrderBy(t => t.ActivationTimeUtc).FirstOrDefault();
                    if (task == null) break;
                    task.State = MFTaskState.MFTaskStateInProgress;
                }
                var method = processors[(task.QueueID, task.TaskType)];
                var directiveType = method.GetParameters()[0].ParameterType.GetGenericArguments()[0];
                // A task runs in the server's own session: what it saves is made by the server.
                int actingUser = vault.ActingUserID;
                vault.ActingUserID = Vault.ServerUserID;
                try
                {
                    var directive = JsonConvert.DeserializeObject(task.DirectiveJson, directiveType);
                    var job = Activator.CreateInstance(typeof(TaskProcessingJob<>).MakeGenericType(directiveType), vault, task, directive);
                    vault.ApplicationActing++;
                    try { method.Invoke(application, new[] { job }); }
                    finally { vault.ApplicationActing--; }
                    task.State = MFTaskState.MFTaskStateCompleted;
                }
                catch (TargetInvocationException ex)
                {
                    task.State = MFTaskState.MFTaskStateFailed;
                    task.Details = ex.InnerException?.Message ?? ex.Message;
                }
                finally { vault.ActingUserID = actingUser; }
                outcomes.Add(new TaskOutcome { QueueId = task.QueueID, TaskType = task.TaskType, State = task.State, Details = task.Details });
                if (Recurring.TryGetValue((task.QueueID, task.TaskType), out var interval) && interval() is TimeSpan every)
                    ScheduleRecurring(vault, task.QueueID, task.TaskType, Now() + every);
            }
            return outcomes;
        }

        internal void ScheduleRecurring(Vault vault, string queueId, string taskType, DateTime atUtc)
        {
            lock (vault.Sync)
            {
                bool waiting = vault.Tasks.Any(t => t.QueueID == queueId && t.TaskType == taskType && t.State == MFTaskState.MFTaskStateWaiting);
                if (!waiting) AddTask(vault, queueId, taskType, new TaskDirective(), atUtc);
            }
        }
    }
}
