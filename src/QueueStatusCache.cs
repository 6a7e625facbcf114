using System;
using System.Collections.Generic;
using System.Linq;
using MFilesAPI;
using System.Threading.Tasks;
using MFiles.VAF.Configuration.Logging;

namespace ConsultingPropertyCalculator
{
    /// <summary>
    /// In-memory cache for queue and rule execution status data.
    /// Overflow, rule execution and state transition data is refreshed when older than 25 seconds.
    /// Backlog data (hot-queue counts by status and action type) is refreshed every 15 minutes.
    /// Data is fetched in background, so the dashboard always returns immediately.
    /// </summary>
    internal static class QueueStatusCache
    {
        /// <summary>
        /// Warnings from every fetch step log only the exception message, so a failed section of
        /// the dashboard leaves a single line per refresh rather than a stack trace.
        /// </summary>
        private static readonly ILogger Logger = PcLog.GetLogger(typeof(QueueStatusCache));
        /// <summary>
        /// Guards _cache, _refreshInProgress, _permanentVault and _configurationProvider; no vault
        /// call ever runs while it is held, so GetData never waits on vault I/O.
        /// </summary>
        private static readonly object _lock = new object();
        /// <summary>
        /// Maximum age of the cheap sections (overflow, rule runs, transitions, loops, errors)
        /// before a dashboard read kicks off a background refresh.
        /// </summary>
        private static readonly TimeSpan _fastMaxAge = TimeSpan.FromSeconds(25);
        /// <summary>
        /// Maximum age of the hot-queue backlog counts; refreshes in between carry the previous
        /// counts forward instead of searching the vault again.
        /// </summary>
        private static readonly TimeSpan _backlogMaxAge = TimeSpan.FromMinutes(15);
        /// <summary>
        /// Null until the first fetch publishes; after that it is replaced wholesale and never
        /// cleared, except by ResetForTests.
        /// </summary>
        private static QueueStatusData? _cache;
        /// <summary>
        /// Ensures at most one background refresh runs at a time; set under the lock before the
        /// task starts and cleared in its finally block.
        /// </summary>
        private static bool _refreshInProgress;
        private static Vault? _permanentVault;
        private static Func<Configuration?>? _configurationProvider;

        /// <summary>
        /// Stores the permanent vault and configuration source needed for background data collection.
        /// Called from AttachApplication so the cache can self-manage.
        /// The configuration provider is an accessor rather than a Configuration snapshot so background
        /// refreshes always use the current live configuration after config saves.
        /// </summary>
        /// <param name="permanentVault">The permanent vault object.</param>
        /// <param name="configurationProvider">Returns the current applied configuration at the time a refresh runs.</param>
        public static void Configure(Vault permanentVault, Func<Configuration?> configurationProvider)
        {
            // Configure may race with a background refresh reading these fields, so both are
            // swapped under the lock together.
            lock (_lock)
            {
                _permanentVault = permanentVault;
                _configurationProvider = configurationProvider;
            }
        }

        /// <summary>
        /// Gets queue status data. Always returns immediately.
        /// If forceRefresh is true, refreshes synchronously (used by explicit Refresh button).
        /// If forceRefresh is false, returns cached data or placeholder and triggers background refresh if stale.
        /// </summary>
        /// <param name="vault">The vault connection (used only for forceRefresh).</param>
        /// <param name="forceRefresh">If true, blocks and refreshes queue data synchronously from the server.</param>
        public static QueueStatusData GetData(Vault vault, bool forceRefresh = false)
        {
            // A forced refresh runs on the caller's thread and always recounts the backlog, so the
            // caller waits for the full vault search.
            if (forceRefresh)
            {
                QueueStatusData? previous;
                // Only the reference is taken under the lock; the slow fetch below runs unlocked
                // so dashboard reads keep returning the cached snapshot meanwhile.
                lock (_lock) { previous = _cache; }

                // The start time is captured before fetching so that PublishIfNewer orders
                // snapshots by when their reads began, not when they finished.
                var fetchStarted = DateTime.UtcNow;
                var fresh = FetchFromNvs(vault, _configurationProvider?.Invoke(), previous, includeBacklog: true);
                fresh.FetchStartedUtc = fetchStarted;
                return PublishIfNewer(fresh);
            }

            lock (_lock)
            {
                // With nothing cached yet, an empty placeholder (IsPlaceholder true, all counts
                // zero) is returned at once while the first fetch runs in the background.
                if (_cache == null)
                {
                    if (!_refreshInProgress) StartBackgroundRefresh();
                    // This placeholder is not stored, so every read returns a new instance until
                    // the first real snapshot is published.
                    return new QueueStatusData();
                }

                // Staleness is measured from LastUpdated, which defaults to the construction time
                // of the snapshot; for example a snapshot built 30 seconds ago triggers a refresh,
                // one built 20 seconds ago does not.
                if (!_refreshInProgress && (DateTime.UtcNow - _cache.LastUpdated) >= _fastMaxAge)
                    StartBackgroundRefresh();

                // The stale snapshot is still returned on this call; the refreshed one is only
                // seen by later calls.
                return _cache;
            }
        }

        /// <summary>
        /// Refreshes only the cheap dashboard state (overflow/rule execution/state transitions/errors) synchronously,
        /// leaving the expensive cached backlog aggregations alone. Called after a user action so the dashboard shows
        /// the result immediately instead of waiting for the background loop.
        /// </summary>
        /// <param name="vault">The vault connection (State Operator permanent vault, used by the configuration action path).</param>
        public static void RefreshStateSynchronously(Vault vault)
        {
            // A null vault makes this a no-op, and any failure below is logged and swallowed so
            // the triggering user action is never failed by the dashboard.
            if (vault == null) return;
            try
            {
                QueueStatusData? previous;
                lock (_lock) { previous = _cache; }

                var fetchStarted = DateTime.UtcNow;
                // includeBacklog false keeps the previous hot-queue and overflow object counts, so
                // this call never performs the expensive backlog searches.
                var fresh = FetchFromNvs(vault, _configurationProvider?.Invoke(), previous, includeBacklog: false);
                fresh.FetchStartedUtc = fetchStarted;
                PublishIfNewer(fresh);
            }
            catch (Exception e)
            {
                Logger.Warn($"State-only dashboard data refresh failed: {e.Message}");
            }
        }

        /// <summary>
        /// Publishes a freshly-fetched status snapshot unless a newer snapshot (fetch-start timestamp) has already been
        /// published, in which case the fetched snapshot is discarded so a delayed/slow background refresh cannot roll back
        /// newer cached state (overflow/rule-execution/state-transition/backlog/loop values).
        /// </summary>
        /// <param name="fresh">The freshly fetched status snapshot.</param>
        /// <returns>The newest cached snapshot after this publish attempt (fresh if published, the existing cache if skipped).</returns>
        internal static QueueStatusData PublishIfNewer(QueueStatusData fresh)
        {
            lock (_lock)
            {
                // A strictly older start time loses; on an equal start time the incoming snapshot
                // wins.
                if (_cache != null && fresh.FetchStartedUtc < _cache.FetchStartedUtc)
                {
                    Logger.Debug($"Discarding stale dashboard data fetch (started {fresh.FetchStartedUtc:o}; current cache started {_cache.FetchStartedUtc:o}).");
                    return _cache;
                }

                _cache = fresh;
                return _cache;
            }
        }

        private static void StartBackgroundRefresh()
        {
            // Without a configured vault nothing is started and _refreshInProgress stays false, so
            // the next GetData call tries again.
            if (_permanentVault == null) return;
            // Callers invoke this while holding _lock, so the flag is set before another reader
            // can also decide to start a refresh.
            _refreshInProgress = true;

            // Vault and provider are copied while still under the caller's lock so the task does
            // not read these fields without the lock.
            var backgroundVault = _permanentVault;
            var configProvider = _configurationProvider;

            Task.Run(() =>
            {
                try
                {
                    // Check if we need a backlog refresh
                    QueueStatusData? previous;
                    lock (_lock) { previous = _cache; }

                    // The first fetch always includes the backlog; afterwards it is recounted once
                    // BacklogLastUpdated is 15 minutes or older.
                    var refreshBacklog = previous == null ||
                        (DateTime.UtcNow - previous.BacklogLastUpdated) >= _backlogMaxAge;

                    var fetchStarted = DateTime.UtcNow;
                    var fresh = FetchFromNvs(backgroundVault, configProvider?.Invoke(), previous, refreshBacklog);
                    fresh.FetchStartedUtc = fetchStarted;
                    // Only publish if no newer (e.g. action-triggered) fetch has already completed; otherwise this
                    // delayed fetch must not roll back the newer cached overflow/execution/transition/error state.
                    PublishIfNewer(fresh);
                }
                catch (Exception ex)
                {
                    Logger.Warn($"Background dashboard data refresh failed: {ex.Message}");
                }
                finally
                {
                    // Cleared on success and failure alike, otherwise a single exception would
                    // block all future background refreshes.
                    lock (_lock) { _refreshInProgress = false; }
                }
            });
        }

        /// <summary>
        /// Resets all cached state. TEST-ONLY: lets per-test cache isolation run deterministically in sequence.
        /// </summary>
        internal static void ResetForTests()
        {
            lock (_lock)
            {
                _cache = null;
                _refreshInProgress = false;
                _permanentVault = null;
                _configurationProvider = null;
            }
        }

        /// <summary>
        /// Pre-seeds the cache with an arbitrary snapshot. TEST-ONLY: drives the cached dashboard status strip/truthfulness assertions.
        /// </summary>
        /// <param name="data">The snapshot to publish as current.</param>
        internal static void SeedCacheForTests(QueueStatusData data)
        {
            lock (_lock) { _cache = data; }
        }

        /// <summary>
        /// Whether a background refresh is currently in flight. TEST-ONLY: lets tests prove GetData(forceRefresh:false)
        /// returns without blocking on (or waiting for) a database-bound refresh rather than asserting it outright returns cached values.
        /// </summary>
        internal static bool IsRefreshInProgressForTests
        {
            get { lock (_lock) { return _refreshInProgress; } }
        }

        /// <summary>
        /// A value-copy of a state transition's schedule metadata, detached from the registry so the
        /// dashboard can render it without a vault or NVS round-trip.
        /// </summary>
        public sealed class StateTransitionInfo
        {
            /// <summary>When it last ran (UTC), or null if it has never run or has been reset.</summary>
            public DateTime? LastRunUtc { get; set; }
            /// <summary>How many objects it transitioned on its last completed run, or null.</summary>
            public int? LastCount { get; set; }
            /// <summary>Whether a force-run flag is currently pending execution.</summary>
            public bool Forced { get; set; }
        }

        /// <summary>
        /// Cached queue and execution status snapshot.
        /// </summary>
        public sealed class QueueStatusData
        {
            /// <summary>Queue entries awaiting immediate processing (Status = Hot, DeadLetter empty).</summary>
            public int HotWaitingCount { get; set; }

            /// <summary>Queue entries whose retries so far are within ConsecutiveErrorThreshold (still retrying).</summary>
            public int HotStrugglingCount { get; set; }

            /// <summary>Queue entries whose retries have reached ConsecutiveErrorThreshold (escalated to dead-letter).</summary>
            public int DeadLetterCount { get; set; }

            /// <summary>Whether the error log or dead-letter log contains recent (last-24h) entries.</summary>
            public bool HasErrors { get; set; }

            /// <summary>
            /// Total work pressure: hot-queue entries awaiting a first pass plus objects in the durable fresh-overflow store.
            /// </summary>
            public int QueueLength => HotWaitingCount + OverflowFreshCount;

            /// <summary>
            /// How many objects the calculator has been chasing: Struggling queue entries (already retried)
            /// plus objects in the retry-overflow store.
            /// </summary>
            public int StuckCount => HotStrugglingCount + OverflowRetryCount;

            // Backlog breakdown fields (refreshed every 15 minutes)
            /// <summary>Number of pending update operations.</summary>
            public int UpdateCount { get; set; }

            /// <summary>Number of pending create operations.</summary>
            public int CreateCount { get; set; }

            /// <summary>Number of pending state transition operations.</summary>
            public int TransitionCount { get; set; }

            /// <summary>Number of other pending operations.</summary>
            public int OtherCount { get; set; }

            /// <summary>Durable fresh-overflow store: file (segment) count.</summary>
            public int OverflowFreshSegments { get; set; }

            /// <summary>Retry-overflow store (backpressure spool): file (segment) count.</summary>
            public int OverflowRetrySegments { get; set; }

            /// <summary>Whether the durable fresh-overflow dispatch is paused (backlog parked, nothing lost).</summary>
            public bool OverflowPaused { get; set; }

            /// <summary>Whether the durable fresh-overflow store is at its safety threshold (enqueue refused).</summary>
            public bool OverflowFull { get; set; }

            /// <summary>Fresh-overflow OBJECT count (recounted on backlog refresh).</summary>
            public int OverflowFreshCount { get; set; }

            /// <summary>Retry-overflow OBJECT count (recounted on backlog refresh).</summary>
            public int OverflowRetryCount { get; set; }

            /// <summary>When backlog data was last refreshed.</summary>
            public DateTime BacklogLastUpdated { get; set; }

            /// <summary>
            /// UTC timestamp of when the fetch that produced this snapshot began. Used only to reject a delayed
            /// background refresh that finished AFTER a newer action-triggered one already published, so stale
            /// state can't roll back newer overflow/rule-execution/transition/error values. Not shown in the UI.
            /// </summary>
            internal DateTime FetchStartedUtc { get; set; }

            /// <summary>Per-rule execution states (empty when the VAF instance is not running).</summary>
            public List<RuleExecutionState> RuleStates { get; set; } = new List<RuleExecutionState>();

            /// <summary>State transition schedule metadata, keyed by array element GUID.</summary>
            public Dictionary<string, StateTransitionInfo> TransitionInfoByGuid { get; set; }
                = new Dictionary<string, StateTransitionInfo>(StringComparer.Ordinal);

            /// <summary>Workflow ID to name mapping for the dashboard.</summary>
            public Dictionary<int, string> WorkflowNames { get; set; } = new Dictionary<int, string>();

            /// <summary>Persisted LoopRegistry flags. Read from the vault on each refresh.</summary>
            public List<LoopFlag> LoopFlags { get; set; } = new List<LoopFlag>();

            /// <summary>Static-analysis loop findings. Computed on each refresh from the configuration.</summary>
            public List<LoopFinding> LoopFindings { get; set; } = new List<LoopFinding>();

            /// <summary>When this data was last refreshed.</summary>
            public DateTime LastUpdated { get; set; } = DateTime.UtcNow;

            /// <summary>
            /// True when this is placeholder data (background fetch in progress for the first time).
            /// </summary>
            public bool IsPlaceholder { get; set; } = true;
        }

        /// <summary>
        /// Fetches queue and execution status data from the vault.
        /// Backlog refresh only runs when explicitly requested to avoid expensive vault searches on every refresh.
        /// </summary>
        /// <param name="vault">The vault connection.</param>
        /// <param name="configuration">The currently applied configuration, or null.</param>
        /// <param name="previous">The previous cache entry, used to carry the backlog counts forward when not refreshed.</param>
        /// <param name="includeBacklog">Whether to include the expensive backlog aggregation.</param>
        private static QueueStatusData FetchFromNvs(Vault vault, Configuration? configuration, QueueStatusData? previous, bool includeBacklog)
        {
            // Marking the snapshot as real here means even a fetch whose every section failed is
            // no longer shown as a placeholder.
            var status = new QueueStatusData { IsPlaceholder = false };

            // Heavy backlog refresh (every 15 min) — counts waiting vs struggling by LatestError
            if (includeBacklog)
            {
                try
                {
                    var counts = BacklogHealthReader.CountHotBacklog(vault);
                    status.HotWaitingCount = counts.HotWaitingCount;
                    status.HotStrugglingCount = counts.HotStrugglingCount;
                    status.DeadLetterCount = counts.DeadLetterCount;
                    status.UpdateCount = counts.UpdateCount;
                    status.CreateCount = counts.CreateCount;
                    status.TransitionCount = counts.TransitionCount;
                    status.OtherCount = counts.OtherCount;
                    status.BacklogLastUpdated = DateTime.UtcNow;
                }
                catch (Exception ex)
                {
                    Logger.Warn($"Failed to get hot-queue backlog data: {ex.Message}");
                    // On a failed recount the old counts and their old BacklogLastUpdated are
                    // kept, so the next background refresh retries the backlog soon.
                    CarryBacklogForward(status, previous);
                }
            }
            else
            {
                CarryBacklogForward(status, previous);
            }

            // Durable overflow status (read from vault)
            try
            {
                var overflowStatus = OverflowStore.ReadControlSnapshot(vault);
                status.OverflowFreshSegments = overflowStatus.FreshSegmentCount;
                status.OverflowRetrySegments = overflowStatus.RetrySegmentCount;
                status.OverflowPaused = overflowStatus.Paused;
                status.OverflowFull = overflowStatus.Full;
                // Object counts are recounted only on backlog refreshes and carried forward in between,
                // exactly like the backlog counts above.
                status.OverflowFreshCount = ResolveOverflowChainCount(overflowStatus.FreshSegmentCount, includeBacklog,
                    () => OverflowStore.Fresh(vault).CountEntries(), previous?.OverflowFreshCount);
                status.OverflowRetryCount = ResolveOverflowChainCount(overflowStatus.RetrySegmentCount, includeBacklog,
                    () => OverflowStore.Retry(vault).CountEntries(), previous?.OverflowRetryCount);
            }
            catch (Exception ex)
            {
                Logger.Warn($"Failed to get overflow buffer data: {ex.Message}");
                // With no previous snapshot the overflow fields stay at zero and false, which the
                // dashboard cannot tell apart from an empty store.
                if (previous != null)
                {
                    status.OverflowFreshSegments = previous.OverflowFreshSegments;
                    status.OverflowRetrySegments = previous.OverflowRetrySegments;
                    status.OverflowFreshCount = previous.OverflowFreshCount;
                    status.OverflowRetryCount = previous.OverflowRetryCount;
                    status.OverflowPaused = previous.OverflowPaused;
                    status.OverflowFull = previous.OverflowFull;
                }
            }

            // Rule execution data
            try
            {
                var execManager = new RuleExecutionManager(vault);
                // A null result becomes an empty list so the dashboard never sees a null
                // RuleStates.
                status.RuleStates = execManager.GetAllStates() ?? new List<RuleExecutionState>();
            }
            catch (Exception ex)
            {
                Logger.Warn($"Failed to get rule execution data: {ex.Message}");
                if (previous != null) status.RuleStates = previous.RuleStates;
            }

            // State transition schedule metadata
            try
            {
                // Ordinal comparison treats GUID strings that differ only in letter case as
                // different keys.
                var infoByGuid = new Dictionary<string, StateTransitionInfo>(StringComparer.Ordinal);
                var workflowNames = new Dictionary<int, string>();
                // With no configuration or no configured workflows the transition and workflow
                // maps are published empty rather than carried forward.
                var workflows = configuration?.BgOperations?.StateTransitions?.Workflows;
                if (workflows != null)
                {
                    var store = new StateTransitionScheduleStore(vault);
                    foreach (var workflow in workflows)
                    {
                        if (workflow?.AutomaticStateTransitions == null) continue;
                        DashboardRenderer.GetWorkflowName(vault, workflow, workflowNames);
                        foreach (var transition in workflow.AutomaticStateTransitions)
                        {
                            // Transitions without an element GUID cannot be looked up in the
                            // schedule store and are left out; a repeated GUID overwrites the
                            // earlier entry.
                            if (transition == null || string.IsNullOrWhiteSpace(transition.ArrayElementGuid)) continue;
                            infoByGuid[transition.ArrayElementGuid] = new StateTransitionInfo
                            {
                                LastRunUtc = store.GetLastRunUtc(transition.ArrayElementGuid),
                                LastCount = store.GetLastCount(transition.ArrayElementGuid),
                                Forced = store.IsForced(transition.ArrayElementGuid)
                            };
                        }
                    }
                }
                // The maps are assigned only after the whole loop succeeds, so an exception midway
                // keeps the previous maps rather than a partial set.
                status.TransitionInfoByGuid = infoByGuid;
                status.WorkflowNames = workflowNames;
            }
            catch (Exception ex)
            {
                Logger.Warn($"Failed to get state transition data: {ex.Message}");
                if (previous != null)
                {
                    status.TransitionInfoByGuid = previous.TransitionInfoByGuid;
                    status.WorkflowNames = previous.WorkflowNames;
                }
            }

            // LoopRegistry persisted flags (lightweight NVS read)
            try
            {
                status.LoopFlags = LoopRegistry.GetAll(vault);
            }
            catch (Exception ex)
            {
                Logger.Warn($"Failed to get loop registry flags: {ex.Message}");
                status.LoopFlags = previous?.LoopFlags ?? new List<LoopFlag>();
            }

            // Static loop analysis (in-memory graph walk, no I/O)
            try
            {
                // Configuration may be null here when no configuration has been applied; a null
                // result is replaced with an empty list.
                status.LoopFindings = LoopAnalyzer.Analyze(configuration, null) ?? new List<LoopFinding>();
            }
            catch (Exception ex)
            {
                Logger.Warn($"Failed to run static loop analysis: {ex.Message}");
                status.LoopFindings = previous?.LoopFindings ?? new List<LoopFinding>();
            }

            // Error status
            status.HasErrors = StatusReporter.HasRecentErrors;

            // LastUpdated was set when this snapshot was constructed at the start of the fetch, so
            // the 25-second age counts from then.
            return status;
        }

        /// <summary>
        /// Resolves a durable-overflow chain's object count for a cache fetch: empty chains are 0, a backlog refresh
        /// recounts it, otherwise the previous cached value (kept between the longer backlog refreshes, exactly like
        /// the backlog counts) is carried forward.
        /// </summary>
        private static int ResolveOverflowChainCount(int segmentCount, bool includeBacklog, Func<int> recount, int? previousCount)
        {
            // An empty chain is reported as 0 even between backlog refreshes, so draining the
            // store shows up at once rather than after the next recount.
            if (segmentCount <= 0) return 0;
            // Before any backlog refresh has succeeded there is no previous count, and a non-empty
            // chain is then shown as 0 objects.
            return includeBacklog ? recount() : (previousCount ?? 0);
        }

        /// <summary>
        /// Copies the expensive backlog aggregation from the previous cache into a new snapshot that did not refresh it.
        /// </summary>
        /// <param name="data">The new snapshot being built.</param>
        /// <param name="previous">The previous cache entry to carry forward from, or null.</param>
        private static void CarryBacklogForward(QueueStatusData data, QueueStatusData? previous)
        {
            // BacklogLastUpdated then stays at its default, so the next background refresh is
            // always due for a backlog recount.
            if (previous == null) return; // no previous data, leave zeros
            data.HotWaitingCount = previous.HotWaitingCount;
            data.HotStrugglingCount = previous.HotStrugglingCount;
            data.DeadLetterCount = previous.DeadLetterCount;
            data.UpdateCount = previous.UpdateCount;
            data.CreateCount = previous.CreateCount;
            data.TransitionCount = previous.TransitionCount;
            data.OtherCount = previous.OtherCount;
            data.BacklogLastUpdated = previous.BacklogLastUpdated;
        }
    }
}
