using System;
using System.Collections.Generic;
using MFiles.VAF.Common;
using MFiles.VAF.Configuration.Logging;
using MFilesAPI;

namespace ConsultingPropertyCalculator {
    /// <summary>
    /// Detects automation loops from an object's version history. Every check reads history through
    /// the vault API, so callers gate it, for example by version number.
    /// </summary>
    public static class LoopDetector {
        private static readonly ILogger logger = PcLog.GetLogger(typeof(LoopDetector));

        /// <summary>
        /// Returns true, and flags the object with source "StateChain", when a server-made version
        /// saved within the last chainWindowSeconds already carries toStateId. Null input, a
        /// non-positive window or any failure returns false, so the transition goes ahead.
        /// </summary>
        public static bool ShouldSkipStateTransition(Vault vault, ObjVerEx obj, int toStateId, int chainWindowSeconds = 30) {
            if (vault == null || obj == null) return false;
            if (chainWindowSeconds <= 0) return false;

            try {
                var cutoffUtc = DateTime.UtcNow.AddSeconds(-chainWindowSeconds);
                var recentVersions = GetVersionsModifiedAfter(vault, obj.ObjID, cutoffUtc);
                var serverMade = ResolveServerMade(vault, recentVersions);

                // serverMade is aligned index-for-index with recentVersions. Human-made versions
                // in the state never count as a chain.
                for (var i = 0; i < recentVersions.Count; i++) {
                    if (!serverMade[i]) continue;

                    var recentVersion = recentVersions[i];
                    var versionObj = new ObjVerEx(vault, recentVersion.ObjVer);
                    if (!versionObj.HasProperty((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefState)) continue;

                    var statusProp = versionObj.GetProperty((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefState);
                    if (statusProp == null || statusProp.TypedValue.IsNULL()) continue;
                    if (statusProp.TypedValue.GetLookupID() != toStateId) continue;

                    StatusReporter.LogError(
                        $"State transition loop detected: Object ({obj.Type}, {obj.ID}) " +
                        $"was already in state {toStateId} within {chainWindowSeconds}s. Skipping transition.");
                    // The state-chain flag has no version count, so 0 is recorded in
                    // ServerVersionsIn24h.
                    LoopRegistry.Flag(vault, obj.Type, obj.ID,
                        $"State transition to {toStateId} repeated within {chainWindowSeconds}s (state chain check).",
                        "StateChain", 0);
                    return true;
                }

                return false;
            }
            catch (Exception ex) {
                // Failures are logged as warnings and do not block the transition.
                logger.Warn(ex, $"Failed to check state history for object ({obj.Type}, {obj.ID}): {ex.Message}");
                return false;
            }
        }

        public static bool ShouldCheckForLoop(ObjVerEx obj, int checkEveryNth) {
            if (obj == null) return false;
            return ShouldCheckForLoop(obj.Version, checkEveryNth);
        }

        /// <summary>
        /// Only every Nth version is checked: with checkEveryNth = 5, versions 5, 10 and 15 pass.
        /// Version 0 and a non-positive N never check.
        /// </summary>
        internal static bool ShouldCheckForLoop(int version, int checkEveryNth) {
            if (checkEveryNth <= 0) return false;
            var shouldCheck = version > 0 && version % checkEveryNth == 0;
            logger.Debug($"[LoopCheck] ShouldCheckForLoop: version={version}, checkEveryNth={checkEveryNth}, result={shouldCheck}");
            return shouldCheck;
        }

        /// <summary>
        /// Checks whether the object has received more than <paramref name="maxVersionsPerDay"/> server-made
        /// versions in the last 24 hours. A version only counts when its "Last modified by (user)" is the
        /// server (negative user ID).
        /// </summary>
        public static bool IsLoopDetected(Vault vault, ObjVerEx obj, int maxVersionsPerDay = 20) {
            return IsLoopDetected(vault, obj, maxVersionsPerDay, out _);
        }

        /// <summary>
        /// As <see cref="IsLoopDetected(Vault, ObjVerEx, int)"/>, but also reports back via
        /// <paramref name="serverVersionsIn24h"/> how many server-made versions were counted.
        /// </summary>
        public static bool IsLoopDetected(Vault vault, ObjVerEx obj, int maxVersionsPerDay, out int serverVersionsIn24h) {
            // The out value is zeroed first, so every early return reports 0 counted versions.
            serverVersionsIn24h = 0;
            if (vault == null || obj == null) return false;

            try {
                logger.Debug($"[LoopCheck] Checking object ({obj.Type}, {obj.ID}) version {obj.Version} for loops...");

                var cutoffUtc = DateTime.UtcNow.AddDays(-1);
                var recentVersions = GetVersionsModifiedAfter(vault, obj.ObjID, cutoffUtc);
                // 23 is the built-in "Last modified by (user)" property.
                const int lastModifiedByPropId = (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefLastModifiedBy;

                // Versions without a typed "Last modified by (user)" are resolved in one batched call below.
                var makers = new List<(int? UserId, DateTime LastModifiedUtc)>(recentVersions.Count);
                var needsFallback = new List<ObjectVersion>();
                var serverMadeCount = 0;
                foreach (var recentVersion in recentVersions) {
                    var versionPropertyValues = recentVersion.BaseProperties;
                    var modifiedByPropIdx = versionPropertyValues != null ? versionPropertyValues.IndexOf(lastModifiedByPropId) : -1;
                    if (modifiedByPropIdx != -1) {
                        var userId = ExtractUserId(versionPropertyValues[modifiedByPropIdx]);
                        makers.Add((userId, recentVersion.LastModifiedUtc));
                        if (!IsServerMadeUserId(userId)) continue;
                        serverMadeCount++;
                        // Counting stops once the threshold is exceeded. Later versions, including
                        // ones that would need the fallback, are then not read at all.
                        if (serverMadeCount <= maxVersionsPerDay) continue;
                        break;
                    }

                    needsFallback.Add(recentVersion);
                }

                // The batched call is skipped when typed values already exceed the threshold,
                // because the result cannot change. Fallback entries are appended after the typed
                // ones, so makers is no longer newest-first. The counter does not depend on order.
                if (serverMadeCount <= maxVersionsPerDay && needsFallback.Count > 0)
                    ResolveFallbackUserIds(vault, needsFallback, lastModifiedByPropId, makers);

                // The count is redone over makers rather than reusing serverMadeCount, so typed
                // and fallback versions are counted the same way.
                var loopDetected = DetectLoopFromVersionMakers(makers, cutoffUtc, maxVersionsPerDay, out serverVersionsIn24h);

                logger.Debug($"[LoopCheck] Object ({obj.Type}, {obj.ID}): {serverVersionsIn24h} server versions in 24h (of {recentVersions.Count} recent, {needsFallback.Count} needed the batched fallback), threshold={maxVersionsPerDay}");

                if (!loopDetected) return false;

                StatusReporter.LogError(
                    $"Loop detected for object ({obj.Type}, {obj.ID}): " +
                    $"{serverVersionsIn24h} server versions in 24h (threshold: {maxVersionsPerDay}).");
                return true;
            }
            catch (Exception ex) {
                logger.Error(ex, $"Failed to check for loop on object ({obj.Type}, {obj.ID}): {ex.Message}");
                serverVersionsIn24h = 0;
                return false;
            }
        }

        /// <summary>
        /// Pure classification core, kept free of vault access. Versions at or before
        /// <paramref name="cutoffUtc"/> are ignored. A version only counts when its maker is the server
        /// (negative user ID).
        /// </summary>
        internal static bool DetectLoopFromVersionMakers(IEnumerable<(int? UserId, DateTime LastModifiedUtc)> versionsNewestFirst,
            DateTime cutoffUtc, int maxVersionsPerDay, out int serverVersionsIn24h) {
            serverVersionsIn24h = 0;
            if (versionsNewestFirst == null) return false;

            foreach (var version in versionsNewestFirst) {
                // The cutoff is exclusive: a version stamped exactly at cutoffUtc is outside the
                // window.
                if (version.LastModifiedUtc <= cutoffUtc) continue;
                if (!IsServerMadeUserId(version.UserId)) continue;

                serverVersionsIn24h++;
                // Returns at the first version over the limit. With the default of 20, the 21st
                // server version triggers, and the out value is then 21, not the full total.
                if (serverVersionsIn24h > maxVersionsPerDay) return true;
            }

            return serverVersionsIn24h > maxVersionsPerDay;
        }

        /// <summary>
        /// Pure classification: a value is "made by the server" iff it is present and negative.
        /// All positive values (real users) and null are human.
        /// </summary>
        internal static bool IsServerMadeUserId(int? userId) {
            // Null, meaning the maker is unknown, counts as human, so an unresolved version can
            // never cause a detection.
            return userId.HasValue && userId.Value < 0;
        }

        /// <summary>
        /// Resolves "Last modified by (user)" for versions whose typed property is missing, in one batched
        /// version-specific properties call. Resolution failures leave the ID null.
        /// </summary>
        private static void ResolveFallbackUserIds(Vault vault, List<ObjectVersion> fallback, int lastModifiedByPropId,
            List<(int? UserId, DateTime LastModifiedUtc)> resolved) {
            var objVers = new ObjVers();
            foreach (var v in fallback)
                objVers.Add(-1, v.ObjVer);

            var batch = vault.ObjectPropertyOperations.GetPropertiesOfMultipleObjectsInBatches(objVers, 500);
            for (var k = 0; k < fallback.Count; k++) {
                // A batch shorter than the request leaves the missing entries null instead of
                // throwing.
                var props = (k < batch.Length) ? batch[k] : null;
                var idx = props != null ? props.IndexOf(lastModifiedByPropId) : -1;
                int? userId = (idx != -1) ? ExtractUserId(props[idx]) : null;
                resolved.Add((userId, fallback[k].LastModifiedUtc));
            }
        }

        /// <summary>
        /// Determines, for each of the given versions, whether the server made it — based on who
        /// actually made the change ("Last modified by (user)"). Returns an array aligned with input.
        ///
        /// Versions without a typed "Last modified by" value are resolved via the version-specific
        /// property-value API in one batched call. A version whose maker cannot be determined is
        /// treated as not server-made.
        /// </summary>
        private static bool[] ResolveServerMade(Vault vault, List<ObjectVersion> versions) {
            var serverMade = new bool[versions.Count];
            // An empty history yields an empty array with no vault call.
            if (versions.Count == 0) return serverMade;

            const int lastModifiedByPropId = (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefLastModifiedBy;
            var fallbackIndex = new List<int>();
            var fallbackVersions = new List<ObjectVersion>();

            for (var i = 0; i < versions.Count; i++) {
                var propertyValues = versions[i].BaseProperties;
                var idx = propertyValues != null ? propertyValues.IndexOf(lastModifiedByPropId) : -1;
                if (idx != -1) {
                    var userId = ExtractUserId(propertyValues[idx]);
                    serverMade[i] = IsServerMadeUserId(userId);
                }
                else {
                    fallbackIndex.Add(i);
                    fallbackVersions.Add(versions[i]);
                }
            }

            if (fallbackVersions.Count > 0) {
                var objVers = new ObjVers();
                foreach (var v in fallbackVersions)
                    objVers.Add(-1, v.ObjVer);

                // The batch result is read by position, so fallbackIndex maps each result back to
                // its slot in versions.
                var batch = vault.ObjectPropertyOperations.GetPropertiesOfMultipleObjectsInBatches(objVers, 500);
                for (var k = 0; k < fallbackIndex.Count; k++) {
                    var props = (k < batch.Length) ? batch[k] : null;
                    var idx = props != null ? props.IndexOf(lastModifiedByPropId) : -1;
                    int? userId = (idx != -1) ? ExtractUserId(props[idx]) : null;
                    serverMade[fallbackIndex[k]] = IsServerMadeUserId(userId);
                }
            }

            return serverMade;
        }

        private static int? ExtractUserId(PropertyValue modifiedByProp) {
            if (modifiedByProp == null || modifiedByProp.TypedValue.IsNULL()) return null;
            return modifiedByProp.TypedValue.GetLookupID();
        }

        /// <summary>
        /// Returns versions modified after the cutoff, newest first.
        /// </summary>
        private static List<ObjectVersion> GetVersionsModifiedAfter(Vault vault, ObjID objID, DateTime cutoffUtc) {
            var filtered = new List<ObjectVersion>();
            var versions = vault.ObjectOperations.GetHistory(objID);
            // The history collection is 1-based, so index 1 is the first entry and Count is the
            // last.
            if (versions == null || versions.Count == 0) return filtered;

            // M-Files normally returns newest-first, but verify rather than trust it.
            if (versions[1].ObjVer.Version > versions[versions.Count].ObjVer.Version) {
                // Newest-first: walk forward and stop at the first version outside the window.
                for (var i = 1; i <= versions.Count; i++) {
                    var recentVersion = versions[i];
                    // This stops at the first version outside the window. That is correct only
                    // because the list is walked newest to oldest, and both branches keep that
                    // order.
                    if (recentVersion.LastModifiedUtc <= cutoffUtc) break;
                    filtered.Add(recentVersion);
                }
            }
            else {
                // Oldest-first: walk backward and stop at the first version outside the window.
                for (var i = versions.Count; i >= 1; i--) {
                    var recentVersion = versions[i];
                    if (recentVersion.LastModifiedUtc <= cutoffUtc) break;
                    filtered.Add(recentVersion);
                }
            }

            return filtered;
        }

        /// <summary>
        /// Runs the loop check on every Nth version of the object, as set in <paramref name="config"/>.
        /// </summary>
        public static bool CheckForLoop(Vault vault, ObjVerEx obj, LoopDetectionConfig config, out int serverVersionsIn24h) {
            serverVersionsIn24h = 0;

            if (vault == null || obj == null || config == null)
                return false;

            // The Nth-version gate runs before any history read, so most saves cost no vault call.
            if (!ShouldCheckForLoop(obj, config.CheckEveryNthVersion))
                return false;

            return IsLoopDetected(vault, obj, config.MaxVersionsPerDay, out serverVersionsIn24h);
        }
    }
}
