using System;
using System.Collections.Generic;
using MFiles.VAF.AppTasks;
using MFiles.VAF.Configuration.Logging;
using MFilesAPI;

namespace ConsultingPropertyCalculator
{
    /// <summary>
    /// Backlog gate for real-time state transitions.
    ///
    /// When more than the configured number of PropertyCalculatorV3 state-transition tasks
    /// are waiting, callers can skip the inline recalculation and leave it to background
    /// processing so the transition completes quickly. The count is cached for 60 seconds
    /// so the transition path does not query the task queue every time.
    /// </summary>
    internal static class RealtimeTransitionGate
    {
        private static readonly ILogger Logger = PcLog.GetLogger(typeof(RealtimeTransitionGate));
        private static readonly TimeSpan Ttl = TimeSpan.FromSeconds(60);
        private static readonly object Lock = new object();
        /// <summary>
        /// MinValue makes the first call always refresh.
        /// </summary>
        private static DateTime _cachedAtUtc = DateTime.MinValue;
        private static int _cachedCount = 0;

        /// <summary>
        /// True when the count of waiting PropertyCalculatorV3 state-transition tasks exceeds
        /// the cap. cap == 0 disables the gate (never suppress). On query failure the count is
        /// taken as zero, so an uncertain read never suppresses.
        /// </summary>
        public static bool IsQueueFull(Vault vault, int cap)
        {
            if (cap <= 0) return false;

            var now = DateTime.UtcNow;
            bool refresh = false;
            int count;
            // Only the check and the timestamp are taken under the lock; the slow query runs
            // outside it.
            lock (Lock)
            {
                count = _cachedCount;
                if (now - _cachedAtUtc >= Ttl)
                {
                    // The timestamp is claimed before querying, so concurrent callers within the
                    // TTL reuse the old count instead of querying all at once.
                    _cachedAtUtc = now;
                    refresh = true;
                }
            }
            if (refresh)
            {
                count = CountWaitingTransitions(vault);
                lock (Lock) { _cachedCount = count; }
            }
            // Strictly greater than: with cap 50, exactly 50 waiting tasks still run inline.
            return count > cap;
        }

        /// <summary>
        /// Waiting PropertyCalculatorV3 tasks of type StateTransitionTask. A task that cannot
        /// be read is not counted.
        /// </summary>
        private static int CountWaitingTransitions(Vault vault)
        {
            try
            {
                var ids = TaskHelper.GetTaskIDs(vault, "PropertyCalculatorV3", MFTaskState.MFTaskStateWaiting);
                if (ids == null || ids.Count == 0)
                    return 0;
                var idList = new List<string>(ids.Count);
                foreach (string id in ids)
                    idList.Add(id);
                int count = 0;
                foreach (var task in TaskHelper.GetTasks(vault, idList))
                {
                    try
                    {
                        var info = new TaskInfo<UpdateObjectTaskDirective>(task);
                        if (info.TaskType == "StateTransitionTask")
                            count++;
                    }
                    catch
                    {
                    }
                }
                return count;
            }
            catch (Exception ex)
            {
                Logger.Warn($"Failed to count waiting state-transition tasks; real-time transitions not gated this cycle: {ex.Message}");
                // A failed query returns zero, and that zero stays cached for a full TTL.
                return 0;
            }
        }
    }
}
