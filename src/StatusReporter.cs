using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MFiles.VAF.Common;
using MFilesAPI;
using NLog;

namespace ConsultingPropertyCalculator
{
    /// <summary>
    /// Reports VAF queue status to a status object in the vault.
    /// Updates the status object when errors occur or objects are stuck in queue.
    /// </summary>
    public static class StatusReporter
    {
        private static readonly MFiles.VAF.Configuration.Logging.ILogger Logger = PcLog.GetLogger(typeof(StatusReporter));
        private static DateTime _lastCheck = DateTime.MinValue;
        private static DateTime _lastErrorTime = DateTime.MinValue;
        private static bool _hasErrorsReported;
        private static readonly object _lock = new object();
        private static bool _statusUpdateInProgress;

        // Overflow (threshold alert) state. Reported when the overflow buffer count crosses into
        // a different alert level — independent of stuck-in-queue reporting.
        private enum OverflowAlertLevel { None = 0, Warning = 1, Full = 2 }
        private static OverflowAlertLevel _currentOverflowLevel = OverflowAlertLevel.None;
        private static int _currentOverflowCount;
        private static OverflowFullBehavior _currentOverflowMode = OverflowFullBehavior.BlockNewUpdates;
        private static OverflowAlertLevel _lastOverflowLevel = OverflowAlertLevel.None;
        private static DateTime _lastOverflowReport = DateTime.MinValue;

        // Markers for parsing existing status object comments
        // This is a contract with Status Dashboard v0.0.7
        private const string ErrorMarker = "ERRORS:";
        private const string NoIssuesMarker = "STATUS: OK";
        private const string OverflowMarker = "OVERFLOW BUFFER";

        /// <summary>
        /// Configure the StatusReporter with vault and settings provider.
        /// Called at application startup.
        /// </summary>
        /// <param name="vault">The M-Files vault instance</param>
        /// <param name="settingsProvider">Function to get current status report settings</param>
        public static void Configure(MFilesAPI.Vault vault, Func<StatusReportSettings> settingsProvider)
        {
            _configuredVault = vault;
            _settingsProvider = settingsProvider;
        }

        /// <summary>
        /// Logs an error.
        /// Use this method to log errors instead of calling Logger.Error directly.
        /// </summary>
        /// <param name="message">Error message</param>
        public static void LogError(string message)
        {
            LogError(message, null, null);
        }

        /// <summary>
        /// Logs an error with exception.
        /// </summary>
        /// <param name="message">Error message</param>
        /// <param name="exception">Exception details</param>
        public static void LogError(string message, Exception exception)
        {
            LogError(message, exception, null);
        }

        /// <summary>
        /// Logs an error with context.
        /// </summary>
        /// <param name="message">Error message</param>
        /// <param name="exception">Exception details</param>
        /// <param name="context">Optional context (e.g. property def ID, object ID)</param>
        public static void LogError(string message, Exception exception, string context)
        {
            var fullMessage = string.IsNullOrEmpty(context) ? message : $"[{context}] {message}";

            if (exception != null)
            {
                Logger.Error(exception, $"{fullMessage}");
            }
            else
            {
                Logger.Error($"{fullMessage}");
            }
        }

        // Vault and settings provider for direct Logger wiring
        private static MFilesAPI.Vault _configuredVault;
        private static Func<StatusReportSettings> _settingsProvider;

        /// <summary>
        /// Called by PcLog when any error is logged.
        /// Immediately updates the status object if errors haven't been reported recently.
        /// </summary>
        public static void NotifyErrorLogged()
        {
            if (_configuredVault != null && _settingsProvider != null)
            {
                ReportError(_configuredVault, _settingsProvider());
            }
            else
            {
                lock (_lock)
                {
                    _hasErrorsReported = true;
                    _lastErrorTime = DateTime.UtcNow;
                }
            }
        }

        /// <summary>
        /// Returns true if a VAF error occurred recently (within the reporting window).
        /// Used by QueueStatusCache and the dashboard to avoid false-positive system problem reports.
        /// </summary>
        public static bool HasRecentErrors
        {
            get
            {
                lock (_lock)
                {
                    return _hasErrorsReported &&
                           (DateTime.UtcNow - _lastErrorTime).TotalHours < 24;
                }
            }
        }

        /// <summary>
        /// Report the current overflow buffer state. Updates the status object when the count
        /// crosses into a different alert level (None/Warning/Full).
        /// Called by VaultApplication after each overflow spill and drain.
        /// </summary>
        public static void ReportOverflowStatus(int coldObjectCount, bool bufferFull, OverflowFullBehavior mode)
        {
            // Warning starts at 80,000 objects while not full; bufferFull overrides the count, so
            // a full buffer always reports Full whatever the count is.
            var level = !bufferFull
                ? (coldObjectCount >= Constants.OverflowWarnThreshold ? OverflowAlertLevel.Warning : OverflowAlertLevel.None)
                : OverflowAlertLevel.Full;

            bool shouldUpdate;
            StatusReportSettings settings;
            Vault vault;

            lock (_lock)
            {
                // The current values are stored on every poll, even when no status update follows,
                // so any later status write from any path shows the latest overflow count and
                // mode.
                _currentOverflowLevel = level;
                _currentOverflowCount = coldObjectCount;
                _currentOverflowMode = mode;

                // Only update the status object on a level change, or periodically (every 24h
                // into a non-None level) to keep the dashboard timestamp fresh. Time-based ensures
                // the error marker expires (24h) even if the buffer is still full.
                bool levelChanged = level != _lastOverflowLevel;
                // The refresh applies only to Warning and Full; a stable None level never rewrites
                // the status object.
                bool refreshElapsed = level != OverflowAlertLevel.None &&
                                      (DateTime.UtcNow - _lastOverflowReport).TotalHours >= 24;
                shouldUpdate = levelChanged || refreshElapsed;

                if (shouldUpdate)
                {
                    // The throttle state is advanced before the write is attempted, so concurrent
                    // polls do not start a second write; the two failure paths below reset
                    // _lastOverflowReport to reopen it.
                    _lastOverflowLevel = level;
                    _lastOverflowReport = DateTime.UtcNow;
                }
            }

            if (!shouldUpdate) return;

            // The settings and vault are read outside the lock because the provider is user code
            // and may be slow.
            settings = _settingsProvider?.Invoke();
            vault = _configuredVault;
            if (settings == null || !settings.Activated ||
                string.IsNullOrEmpty(settings.StatusObjectGUID) || vault == null)
            {
                return;
            }

            lock (_lock)
            {
                // Only one status write runs at a time, shared with ReportError and CheckStatus
                // through _statusUpdateInProgress.
                if (_statusUpdateInProgress)
                {
                    // Release the throttle so the next execute() poll retries this update;
                    // otherwise _lastOverflowLevel (already set above) suppresses it forever once
                    // the level is stable.
                    _lastOverflowReport = DateTime.MinValue;
                    return;
                }
                _statusUpdateInProgress = true;
            }

            try
            {
                var statusObject = GetStatusObject(vault, settings.StatusObjectGUID);
                if (statusObject == null)
                {
                    Logger.Warn($"Status object not found: {settings.StatusObjectGUID}");
                    return;
                }

                // The overflow error marker stays set while the buffer is full (and for 24h
                // after) so the dashboard keeps showing the problem and stays non-green.
                bool hasErrors = HasErrorsInComment(GetComment(statusObject)) || HasRecentErrors;
                var stuckObjects = GetStuckObjects(vault, settings.StuckThresholdHours, settings.MaxObjectsPerType);
                UpdateStatusObject(vault, statusObject, hasErrors, stuckObjects, settings);

                lock (_lock)
                {
                    // A successful write also pushes back the 24h CheckStatus timer, because the
                    // status object has just been refreshed.
                    _lastCheck = DateTime.UtcNow;
                }
            }
            catch (Exception ex)
            {
                Logger.Warn($"Failed to report overflow status to status object: {ex.Message}");
                lock (_lock)
                {
                    // Release the throttle so the next execute() retries; _lastOverflowLevel was
                    // set before the attempt and a failed status read (transient DB error) would
                    // otherwise keep the dashboard stale with no retry.
                    _lastOverflowReport = DateTime.MinValue;
                }
            }
            finally
            {
                // The in-progress flag is always cleared, even after an early return when the
                // object is missing, so later writes are not locked out.
                lock (_lock) { _statusUpdateInProgress = false; }
            }
        }

        /// <summary>
        /// Report an error to the status object immediately, without waiting for the daily interval.
        /// This bypasses the 24h timer so errors appear on the dashboard right away.
        /// </summary>
        /// <param name="vault">M-Files vault connection</param>
        /// <param name="settings">Status report settings</param>
        public static void ReportError(Vault vault, StatusReportSettings settings)
        {
            ReportErrorInternal(vault, settings);
        }

        private static void ReportErrorInternal(Vault vault, StatusReportSettings settings)
        {
            lock (_lock)
            {
                // Keep error flag active for 24 hours to prevent updates from clearing it
                // If errors are still being logged within the last 24 hours, keep the flag set
                bool hadRecentErrors = _hasErrorsReported && (DateTime.UtcNow - _lastCheck).TotalHours < 24;
                // The flag and timestamp are recorded before the settings checks, so
                // HasRecentErrors works even when status reporting is off.
                _hasErrorsReported = true;
                _lastErrorTime = DateTime.UtcNow;

                if (settings == null || !settings.Activated || string.IsNullOrEmpty(settings.StatusObjectGUID))
                    return;
                if (vault == null)
                    return;

                // Only update status object if 24h have passed since last check
                // This allows us to keep the error flag set even if updates are skipped
                if (hadRecentErrors)
                    return;

                // An error that arrives while another write is running is not written now; the
                // flag set above still carries it into the next write.
                if (_statusUpdateInProgress)
                    return; // Skip silently

                _statusUpdateInProgress = true;
            }

            try
            {
                var statusObject = GetStatusObject(vault, settings.StatusObjectGUID);
                if (statusObject == null)
                {
                    Logger.Warn($"Status object not found: {settings.StatusObjectGUID}");
                    return;
                }

                // Only update if not already marked with errors, OR if the existing error marker is older than 24 hours
                // This ensures dashboard checks see errors for at least 24 hours after last error
                var hasExistingErrors = HasErrorsInComment(GetComment(statusObject));
                // Rewriting an object that already shows ERRORS would only add a version, so the
                // write is skipped unless the marker is 24h old.
                var shouldUpdate = !hasExistingErrors;

                // If existing marker is older than 24 hours, update it to refresh the timestamp
                if (hasExistingErrors)
                {
                    // The last-modified time of the latest version stands in for the time the
                    // marker was written; any other edit to the object also moves it.
                    var errorMarkerTime = statusObject.Info.LastModifiedUtc;
                    var hoursSinceMarker = (DateTime.UtcNow - errorMarkerTime).TotalHours;
                    if (hoursSinceMarker >= 24)
                        shouldUpdate = true;
                }

                if (shouldUpdate)
                {
                    var stuckObjects = GetStuckObjects(vault, settings.StuckThresholdHours, settings.MaxObjectsPerType);
                    UpdateStatusObject(vault, statusObject, true, stuckObjects, settings);
                }

                lock (_lock)
                {
                    // _lastCheck is set even when no write happened, which starts the 24h window
                    // used by hadRecentErrors and CheckStatus.
                    _lastCheck = DateTime.UtcNow;
                }
            }
            catch (Exception ex)
            {
                Logger.Warn($"Failed to report error to status object: {ex.Message}");
            }
            finally
            {
                lock (_lock) { _statusUpdateInProgress = false; }
            }
        }

        /// <summary>
        /// Check status and update status object if needed.
        /// Called from VaultApplication.ReportStuckObjectStatus to piggyback on existing queue processing.
        /// </summary>
        /// <param name="vault">M-Files vault connection</param>
        /// <param name="settings">Status report settings</param>
        public static void CheckStatus(Vault vault, StatusReportSettings settings)
        {
            if (settings == null || !settings.Activated || string.IsNullOrEmpty(settings.StatusObjectGUID))
                return;

            lock (_lock)
            {
                // This runs from queue processing at most once per 24h; _lastCheck is claimed
                // inside the lock, so concurrent callers cannot both pass.
                if ((DateTime.UtcNow - _lastCheck).TotalHours < 24)
                    return;

                if (_statusUpdateInProgress)
                    return;

                _lastCheck = DateTime.UtcNow;
                _statusUpdateInProgress = true;
            }

            try
            {
                var statusObject = GetStatusObject(vault, settings.StatusObjectGUID);
                if (statusObject == null)
                {
                    Logger.Warn($"Status object not found: {settings.StatusObjectGUID}");
                    return;
                }

                var stuckObjects = GetStuckObjects(vault, settings.StuckThresholdHours, settings.MaxObjectsPerType);
                var currentComment = GetComment(statusObject);

                // Check if update is needed
                bool hasStuck = stuckObjects.Count > 0;
                bool hasStuckMsg = currentComment.Contains("STUCK IN QUEUE");
                bool hasErrorsInComment = HasErrorsInComment(currentComment);
                bool isAlreadyClean = currentComment.Contains(NoIssuesMarker);

                // Sync error flag from existing comment into StatusReporter state.
                // This ensures that after an IIS restart, HasRecentErrors (used by
                // QueueStatusCache) correctly reflects a previously reported VAF error.
                lock (_lock)
                {
                    // The comment is the one read before the write below replaces it. An old
                    // marker is restored into memory only when nothing has been recorded in this
                    // process.
                    if (!_hasErrorsReported && hasErrorsInComment)
                    {
                        _hasErrorsReported = true;
                        // Use the object's last modified time as the error timestamp,
                        // since it was written when the error was originally reported.
                        _lastErrorTime = statusObject.Info.LastModifiedUtc;
                    }
                }

                // Update needed if:
                // 1. Stuck objects exist now but comment doesn't mention stuck
                // 2. No stuck objects but comment still mentions stuck
                // 3. Comment still shows ERRORS marker (kept while an error is under 24h old,
                //    cleared after that)
                // BUT: don't update if status is already "clean" (no issues)
                if ((hasStuck || hasStuckMsg || hasErrorsInComment) && (hasStuck || !isAlreadyClean))
                {
                    UpdateStatusObject(vault, statusObject, HasRecentErrors, stuckObjects, settings);
                }

                lock (_lock)
                {
                    // With no error in the last 24h nothing is left reported, so the next error is
                    // written at once rather than after the 24h window that starts at this check.
                    if (!HasRecentErrors) _hasErrorsReported = false;
                }
            }
            catch (Exception ex)
            {
                Logger.Warn($"Failed to check status: {ex.Message}");
            }
            finally
            {
                lock (_lock)
                {
                    _statusUpdateInProgress = false;
                }
            }
        }

        private static Dictionary<int, List<int>> GetStuckObjects(Vault vault, int thresholdHours, int maxPerType)
        {
            // Shared full-scan backlog-health computation (typemap + live property-change queue).
            return BacklogHealthReader.CollectStuckObjects(vault, thresholdHours, maxPerType);
        }

        private static ObjVerEx GetStatusObject(Vault vault, string guid)
        {
            try
            {
                var objId = vault.ObjectOperations.GetObjIDByGUID(guid);
                // Version -1 gives the latest version, so edits always build on the current
                // comment.
                return new ObjVerEx(vault, objId.Type, objId.ID, -1); // -1 = latest version
            }
            catch
            {
                // Any lookup failure, such as an unknown GUID, becomes null, which callers log as
                // "not found".
                return null;
            }
        }

        private static string GetComment(ObjVerEx obj)
        {
            try
            {
                // Use ObjVerEx.VersionComment instead of PropertyDef
                return obj.VersionComment ?? "";
            }
            catch
            {
                // Ignore errors reading version comment
            }
            // An empty string is returned instead of null so the callers' Contains checks never
            // throw.
            return "";
        }

        private static bool HasErrorsInComment(string comment)
        {
            // Detection is a plain substring match, so "ERRORS:" anywhere in the comment counts,
            // including inside other text.
            return !string.IsNullOrEmpty(comment) && comment.Contains(ErrorMarker);
        }

        /// <summary>
        /// Builds the ERRORS: status text for an overflow threshold alert. Written into the status
        /// object comment so an external dashboard can render it.
        /// </summary>
        private static string BuildOverflowAlertText(OverflowAlertLevel level, int count, OverflowFullBehavior mode)
        {
            // Percent uses long multiplication to avoid int overflow for large counts; for example
            // 85,000 * 100 / 100,000 gives 85%.
            int maxOverflowObjects = Constants.MaxOverflowObjects;
            var pct = maxOverflowObjects > 0
                ? (int)(count * 100L / maxOverflowObjects)
                : 0;

            if (level == OverflowAlertLevel.Warning)
            {
                return $"{OverflowMarker}: {count:N0} / {maxOverflowObjects:N0} ({pct}%) — approaching hard cap. " +
                       "Reduce the inflow of new objects or let the backlog drain before the cap is reached.";
            }

            // Full
            string action = mode == OverflowFullBehavior.DropExcessUpdates
                ? "excess property-calculation updates are being dropped (logged) until the backlog drains — some objects may be left un-recalculated"
                : "new property-calculation updates are being blocked until the backlog drains";

            return $"{OverflowMarker} FULL: {count:N0} / {maxOverflowObjects:N0} ({pct}%) — {action}.";
        }

        private static void UpdateStatusObject(Vault vault, ObjVerEx obj, bool hasErrors, Dictionary<int, List<int>> stuckObjects, StatusReportSettings settings)
        {
            try
            {
                // Check if we have stuck objects
                bool hasStuck = stuckObjects.Count > 0;

                // Snapshot current overflow alert state (thread-safe read)
                OverflowAlertLevel overflowLevel;
                int overflowCount;
                OverflowFullBehavior overflowMode;
                lock (_lock)
                {
                    // The overflow fields are copied under the lock so the level, count and mode
                    // in one report all come from the same poll.
                    overflowLevel = _currentOverflowLevel;
                    overflowCount = _currentOverflowCount;
                    overflowMode = _currentOverflowMode;
                }
                bool hasOverflow = overflowLevel != OverflowAlertLevel.None;

                // Build status message
                var sb = new StringBuilder();
                sb.AppendLine($"ConsultingPropertyCalculator Status ({DateTime.UtcNow:yyyy-MM-dd HH:mm} UTC)");
                sb.AppendLine();

                // Always output one of these markers so the dashboard can parse the state
                if (hasErrors)
                {
                    sb.AppendLine("ERRORS: New errors detected since last report.");
                    sb.AppendLine();
                }

                if (hasOverflow)
                {
                    sb.AppendLine(BuildOverflowAlertText(overflowLevel, overflowCount, overflowMode));
                    sb.AppendLine();
                }

                if (hasStuck)
                {
                    sb.AppendLine("STUCK IN QUEUE (>24h):");
                    int totalStuck = 0;
                    foreach (var kvp in stuckObjects)
                    {
                        int typeId = kvp.Key;
                        List<int> objIds = kvp.Value;
                        string typeName = GetObjectTypeName(vault, typeId);
                        sb.AppendLine($"- {typeName}: {string.Join(", ", objIds)} ({objIds.Count})");
                        totalStuck += objIds.Count;
                    }
                    sb.AppendLine($"Total: {totalStuck} objects");
                    sb.AppendLine();
                }

                // "STATUS: OK" is written only when no section above was written, so it never
                // appears together with ERRORS, overflow or stuck text.
                if (!hasErrors && !hasStuck && !hasOverflow)
                {
                    sb.AppendLine("STATUS: OK - No issues detected.");
                    sb.AppendLine();
                }

                sb.AppendLine("---");
                sb.AppendLine($"Auto-generated by ConsultingPropertyCalculator");

                // Update status object using ObjVerEx.VersionComment instead of PropertyDef
                obj.VersionComment = sb.ToString();

                // Update HasStuckObjects property if configured
                if (settings.HasStuckObjectsProperty != null)
                {
                    try
                    {
                        var propId = settings.HasStuckObjectsProperty.ID;
                        var pv = new PropertyValue();
                        pv.PropertyDef = propId;
                        pv.TypedValue.SetValue(MFDataType.MFDatatypeBoolean, hasStuck);
                        obj.SetProperty(pv);
                    }
                    catch { }
                }

                // Update HasErrorsOccured property if configured
                if (settings.HasErrorsProperty != null)
                {
                    try
                    {
                        var propId = settings.HasErrorsProperty.ID;
                        var pv = new PropertyValue();
                        pv.PropertyDef = propId;
                        pv.TypedValue.SetValue(MFDataType.MFDatatypeBoolean, hasErrors);
                        obj.SetProperty(pv);
                    }
                    catch { }
                }

                // One save commits the comment and both flag properties as one new version.
                obj.SaveProperties();

                Logger.Info($"Status object updated: hasErrors={hasErrors}, stuckCount={stuckObjects.Values.Sum(v => v.Count)}");
            }
            catch (Exception ex)
            {
                // Failures are logged and rethrown, so callers do not take the write as done.
                Logger.Error(ex, $"Failed to update status object: {ex.Message}");
                throw;
            }
        }

        private static string GetObjectTypeName(Vault vault, int objTypeId)
        {
            try
            {
                var typeObj = vault.ObjectTypeOperations.GetObjectType(objTypeId);
                return typeObj.NameSingular;
            }
            catch
            {
                return $"Type {objTypeId}";
            }
        }
    }
}
