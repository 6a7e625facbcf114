using System;
using System.Runtime.Serialization;
using MFiles.VAF.Configuration;
using MFiles.VAF.Extensions;

namespace ConsultingPropertyCalculator
{
    /// <summary>
    /// Background/recurring job settings.
    /// </summary>
    [DataContract]
    public class BackgroundUpdateSettings
    {
        /// <summary>
        /// The frequency of automatic background updates.
        /// </summary>
        [DataMember]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        [RecurringOperationConfiguration("PropertyCalculatorScheduled", "UpdateObjectsRecurringBackgroundOperation", Label = "Automatic object update frequency")]
        public Frequency Frequency { get; set; } = TimeSpan.FromMinutes(5);

        /// <summary>
        /// The frequency of automatic state transition updates.
        /// </summary>
        [DataMember]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        [RecurringOperationConfiguration("PropertyCalculatorStateTransitions", "ProcessStateTransitionsRecurring", Label = "Automatic state transition frequency")]
        public Frequency StateTransitionFrequency { get; set; } = TimeSpan.FromMinutes(5);

        /// <summary>
        /// Frequency for running the background update queue cleanup.
        /// </summary>
        [DataMember]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        [RecurringOperationConfiguration("PropertyCalculatorCleanup", "DedupRelatedObjectTasks", Label = "Update queue cleanup frequency")]
        public Frequency CleanupFrequency { get; set; } = TimeSpan.FromMinutes(5);

        /// <summary>
        /// Do not update immediately if the object has been modified (server version added) recently.
        /// 0 or negative disables throttling.
        /// </summary>
        [DataMember]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        [JsonConfEditor(Label = "Do not update immediately if modified in past (seconds)", DefaultValue = 300, HelpText = "Defer a background related-object update when the object was re-versioned by the M-Files server (a vault application) within this many seconds, to avoid piling up unnecessary server versions. User edits do not count. Set to 0 or negative to disable throttling.")]
        public int DisableImmediateUpdateIfModifiedIn { get; set; } = 300;

        /// <summary>
        /// How many recent server-made versions (within <see cref="DisableImmediateUpdateIfModifiedIn"/>)
        /// are tolerated before deferring. Default 1: the newest version being a recent server version defers.
        /// </summary>
        /// <remarks>
        /// Only server versions created after the most recent user edit count. 1 defers as soon as the
        /// newest version is a recent server version (default). 2 or 3 tolerates one or two recent server
        /// versions before deferring — useful when another vault application also versions the objects at
        /// the same time. Minimum 1.
        /// </remarks>
        [DataMember(EmitDefaultValue = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        [JsonConfEditor(Label = "Version offset for modification check", DefaultValue = 1, HelpText = "How many recent server-made versions (within the throttle window above) to allow before a background update is deferred. 1 (default) defers as soon as the newest version is a recent server version. 2 or 3 tolerates one or two recent server versions before deferring — useful when another vault application also versions the same objects at the same time. Only server versions after the most recent user edit are counted; user edits never defer. Minimum 1.")]
        public int VersionOffsetForModificationCheck { get; set; } = 1;

        /// <summary>
        /// (Deprecated; no longer used.) The immediate update queue no longer overflows to an NVS queue;
        /// failed or deferred updates are re-queued as VAF tasks.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        [JsonConfEditor(Label = "(Deprecated) Max immediate queue size", DefaultValue = 300, Hidden = true, HelpText = "DEPRECATED: This setting is no longer used. The immediate update queue no longer overflows to an NVS queue; failed or deferred updates are re-queued as VAF tasks.")]
        [Obsolete("The immediate-queue overflow to NVS was removed. This setting is ignored.")]
        public int MaxImmediateQueueSize { get; set; } = 300;

        /// <summary>
        /// Escalating back-off intervals (in minutes) used when a queued update is re-queued after a
        /// failure. Attempt 1 waits the first value, attempt 2 the second, and so on; the last value
        /// repeats. Comma-separated, e.g. "15,60,300,1440" = 15 min, 1 h, 5 h, then every 24 h.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        [JsonConfEditor(Label = "Retry back-off (minutes)", DefaultValue = "15,60,300,1440", HelpText = "Comma-separated escalating back-off intervals (in minutes) used when a background update fails and is re-queued. The first failure waits the first value, the second the second value, and so on; the last value repeats. Example: '15,60,300,1440' = 15 min, 1 h, 5 h, then every 24 h.")]
        public string RetryBackoffMinutes { get; set; } = "15,60,300,1440";

        /// <summary>
        /// When at least this many state-transition tasks are already waiting in the queue, real-time
        /// (immediate) state transitions are skipped; the recurring state-transition processor picks the
        /// objects up on its next scan. 0 disables the back-pressure (always launch).
        /// </summary>
        [DataMember]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        [JsonConfEditor(Label = "Max real-time state transitions in queue", DefaultValue = 300, HelpText = "When at least this many state-transition tasks are already waiting in the queue, real-time state transitions are no longer timely, so new ones are skipped and left for the recurring state-transition processor to handle on its next scan. Set to 0 to disable this back-pressure and always launch real-time transitions.")]
        public int MaxRealtimeTransitionQueueSize { get; set; } = 300;

        /// <summary>
        /// Days an object's update may keep failing before it is given up (dead-lettered).
        /// During this window the admin is alerted and a fix (e.g. check-in) lets the update succeed.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        [JsonConfEditor(Label = "Dead-letter after (days)", DefaultValue = 14, HelpText = "How long (in days) an object's update is retried before it is given up and moved to the dead-letter list. During this window the administrator is alerted and a fix (e.g. checking in the object) lets the update succeed and leave the queue.")]
        public int DeadLetterAfterDays { get; set; } = 14;

        /// <summary>
        /// Maximum entries kept in the dead-letter list. When full, further permanently-failed objects
        /// are only logged (no list write) to keep the storage operation bounded over time.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        [JsonConfEditor(Label = "Max dead-letter entries", DefaultValue = 10000, HelpText = "Maximum number of entries kept in the dead-letter list. When full, further permanently-failed objects are only logged (not added to the list) to keep the storage operation cheap. A full dead-letter list signals a systemic problem whose root cause should be fixed.")]
        public int MaxDeadLetterEntries { get; set; } = 10000;

        /// <summary>
        /// Chooses what happens when the cold overflow buffer has reached its hard cap and the
        /// hot task queue still has more objects than fit.
        /// Block new updates: new related-object updates are rejected at the source so the
        /// producing operation (user check-in, import, background rule run) fails until
        /// the backlog drains. Drop excess updates: operations keep succeeding; excess updates
        /// are dropped (logged) and those objects stay un-recalculated until a later trigger
        /// or full rescan. An early warning is raised at 80 000 objects, before the
        /// 100 000 hard cap is reached.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        [JsonConfEditor(Label = "When the overflow buffer is full", DefaultValue = OverflowFullBehavior.BlockNewUpdates, HelpText = "Chooses what happens when the cold overflow buffer has reached its hard cap (100 000 objects) and the hot task queue still holds more excess related-object updates than fit. 'Block new updates' rejects new updates at the source so the producing operation (user check-in, import or background rule run) fails until the backlog drains — nothing is left stale. 'Drop excess updates' keeps operations succeeding but drops (logs and lets go) the oldest excess updates that do not fit, leaving those objects un-recalculated until a later trigger or full rescan. An early warning is raised on the status object and dashboard at 80 000 objects, well before either behavior engages.")]
        public OverflowFullBehavior OverflowFullBehavior { get; set; }

        /// <summary>
        /// Defaults come from the property initializers. OverflowFullBehavior has none, so it takes
        /// the enum's zero value unless deserialization sets it.
        /// </summary>
        public BackgroundUpdateSettings()
        {
        }

    }
}
