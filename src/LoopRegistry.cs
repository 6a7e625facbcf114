using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MFiles.VAF.Configuration.Logging;
using MFilesAPI;
using Newtonsoft.Json;

namespace ConsultingPropertyCalculator {
    /// <summary>
    /// One flagged object, as returned by <see cref="LoopRegistry.GetAll"/>.
    /// </summary>
    public sealed class LoopFlag {
        /// <summary>
        /// This has the form "{objectTypeId}_{objectId}", as produced by LoopRegistry.BuildKey.
        /// </summary>
        public string Key { get; set; }
        public int ObjectTypeId { get; set; }
        public int ObjectId { get; set; }
        public DateTime DetectedUtc { get; set; }
        public string Reason { get; set; }
        public int ServerVersionsIn24h { get; set; }

        /// <summary>Where the flag originated, e.g. StateChain.</summary>
        public string Source { get; set; }
    }

    /// <summary>Serialized body stored per flagged object in its named value.</summary>
    internal sealed class LoopFlagValue {
        public DateTime DetectedUtc { get; set; }
        public string Reason { get; set; }
        public int ServerVersionsIn24h { get; set; }
        public string Source { get; set; }
    }

    /// <summary>
    /// Shared list of objects flagged as looping, persisted in one vault named-value store with one key
    /// per object, so every process reads the same flags. Flag checks use an in-process snapshot of the
    /// key set that is refreshed once it is older than <see cref="SnapshotMaxAge"/>.
    /// </summary>
    public static class LoopRegistry {
        private static readonly ILogger logger = PcLog.GetLogger(typeof(LoopRegistry));

        internal const string Store = "MFiles.ConsultingPropertyCalculator.LoopRegistry";
        internal static readonly TimeSpan SnapshotMaxAge = TimeSpan.FromMinutes(5);

        // One store; per-object keys "{objectTypeId}_{objectId}".
        private static readonly object _lock = new object();
        private static HashSet<string> _flaggedKeysSnapshot = new HashSet<string>(StringComparer.Ordinal);
        private static DateTime _snapshotUtc = DateTime.MinValue;

        /// <summary>
        /// Invariant culture keeps keys identical across server locales. A negative type ID yields,
        /// for example, "-1_42", which TryParseKey still splits correctly.
        /// </summary>
        internal static string BuildKey(int objectTypeId, int objectId) =>
            objectTypeId.ToString(CultureInfo.InvariantCulture) + "_" + objectId.ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// Parses a registry key back into its parts. The key is "{objectTypeId}_{objectId}"; the LAST
        /// underscore splits the two. Fails on null, empty, or parts that are not integers.
        /// </summary>
        internal static bool TryParseKey(string key, out int objectTypeId, out int objectId) {
            objectTypeId = 0;
            objectId = 0;
            if (string.IsNullOrEmpty(key)) return false;
            var idx = key.LastIndexOf('_');
            // An underscore at the start or end means one part is empty, so the key is rejected
            // before parsing.
            if (idx <= 0 || idx >= key.Length - 1) return false;
            var typePart = key.Substring(0, idx);
            var idPart = key.Substring(idx + 1);
            return int.TryParse(typePart, NumberStyles.Integer, CultureInfo.InvariantCulture, out objectTypeId)
                && int.TryParse(idPart, NumberStyles.Integer, CultureInfo.InvariantCulture, out objectId);
        }

        /// <summary>True once the local snapshot is older than <see cref="SnapshotMaxAge"/> and must refresh.</summary>
        internal static bool IsSnapshotStale(DateTime snapshotUtc, DateTime nowUtc) {
            // The start value DateTime.MinValue is always stale, so the first check reads the
            // store.
            return nowUtc - snapshotUtc >= SnapshotMaxAge;
        }

        /// <summary>
        /// True when flagging a NEW key must be refused because the store is at capacity. Re-flagging an
        /// already-present key always overwrites (never refused).
        /// </summary>
        internal static bool ShouldRejectNewFlag(int currentEntryCount, bool alreadyPresent) =>
            !alreadyPresent && currentEntryCount >= SafetyCap;

        /// <summary>
        /// New keys are refused at 500 entries. Existing keys can still be rewritten.
        /// </summary>
        internal const int SafetyCap = 500;

        /// <summary>
        /// This can answer from a snapshot up to five minutes old. A flag or clear made by another
        /// process becomes visible only after the next refresh.
        /// </summary>
        public static bool IsFlagged(Vault vault, int objectTypeId, int objectId) {
            RefreshSnapshotIfStale(vault);
            var key = BuildKey(objectTypeId, objectId);
            lock (_lock) {
                return _flaggedKeysSnapshot.Contains(key);
            }
        }

        private static void RefreshSnapshotIfStale(Vault vault) {
            if (vault == null) return;

            bool stale;
            // Only the staleness test runs under the lock. Two threads may both see a stale
            // snapshot and both refresh, and the last write wins.
            lock (_lock) stale = IsSnapshotStale(_snapshotUtc, DateTime.UtcNow);
            if (!stale) return;

            // Refresh OUTSIDE the lock — it is IPC.
            try {
                var namedValues = vault.NamedValueStorageOperations.GetNamedValues(MFNamedValueType.MFAdminConfiguration, Store);
                var keys = new HashSet<string>(StringComparer.Ordinal);
                foreach (string key in namedValues.Names) keys.Add(key);

                lock (_lock) {
                    // The set is swapped as a whole, so readers never see a half-filled set.
                    _flaggedKeysSnapshot = keys;
                    _snapshotUtc = DateTime.UtcNow;
                }
            }
            catch (Exception ex) {
                logger.Warn(ex, $"Failed to refresh loop registry snapshot; keeping the previous snapshot.");
                // Moving the timestamp forward on failure limits retries to one per
                // SnapshotMaxAge, while the old keys stay in use.
                lock (_lock) _snapshotUtc = DateTime.UtcNow; // back off; retry after the next interval
            }
        }

        /// <summary>
        /// Flags an object. A new flag is refused once the registry holds <see cref="SafetyCap"/> entries.
        /// </summary>
        public static void Flag(Vault vault, int objectTypeId, int objectId, string reason, string source, int serverVersionsIn24h) {
            if (vault == null) return;
            var key = BuildKey(objectTypeId, objectId);
            try {
                var namedValues = vault.NamedValueStorageOperations.GetNamedValues(MFNamedValueType.MFAdminConfiguration, Store);
                // Reading the store and then writing is not atomic. Concurrent flags of new keys
                // can push the count slightly past SafetyCap.
                var alreadyPresent = namedValues.Names.Cast<string>().Contains(key);

                if (ShouldRejectNewFlag(namedValues.Names.Count, alreadyPresent)) {
                    logger.Warn($"Loop registry is full ({namedValues.Names.Count} entries); object ({objectTypeId}, {objectId}) was not flagged. Reason: {reason}. Clear stale flags from the dashboard to free capacity.");
                    return;
                }

                var value = new LoopFlagValue {
                    DetectedUtc = DateTime.UtcNow,
                    Reason = reason,
                    ServerVersionsIn24h = serverVersionsIn24h,
                    Source = source
                };

                // Per-object key: concurrent flags of different objects never collide.
                var values = new NamedValues();
                values[key] = JsonConvert.SerializeObject(value);
                vault.NamedValueStorageOperations.SetNamedValues(MFNamedValueType.MFAdminConfiguration, Store, values);

                // The local snapshot is updated at once, so this process skips the object without
                // waiting for a refresh.
                lock (_lock) _flaggedKeysSnapshot.Add(key);

                logger.Warn($"Object ({objectTypeId}, {objectId}) flagged as looping (source={source}). Reason: {reason}. Related-object cascades for this object are suppressed until the flag is cleared from the dashboard.");
            }
            catch (Exception ex) {
                logger.Error(ex, $"Failed to flag object ({objectTypeId}, {objectId}) as looping.");
            }
        }

        public static bool Clear(Vault vault, string key) {
            if (vault == null || string.IsNullOrEmpty(key)) return false;
            try {
                var namedValues = vault.NamedValueStorageOperations.GetNamedValues(MFNamedValueType.MFAdminConfiguration, Store);
                // An absent key returns false without a write, so clearing twice is harmless.
                if (!namedValues.Contains(key)) return false;

                var names = new Strings();
                names.Add(-1, key);
                vault.NamedValueStorageOperations.RemoveNamedValues(MFNamedValueType.MFAdminConfiguration, Store, names);

                lock (_lock) _flaggedKeysSnapshot.Remove(key);
                return true;
            }
            catch (Exception ex) {
                logger.Error(ex, $"Failed to clear loop flag '{key}'.");
                return false;
            }
        }

        public static int ClearAll(Vault vault) {
            if (vault == null) return 0;
            try {
                var namedValues = vault.NamedValueStorageOperations.GetNamedValues(MFNamedValueType.MFAdminConfiguration, Store);
                // The count is taken before removal and returned as the number cleared. Keys added
                // between the read and the remove survive.
                var count = namedValues.Names.Count;
                if (count == 0) return 0;

                var names = new Strings();
                foreach (string name in namedValues.Names) names.Add(-1, name);
                vault.NamedValueStorageOperations.RemoveNamedValues(MFNamedValueType.MFAdminConfiguration, Store, names);

                lock (_lock) _flaggedKeysSnapshot.Clear();
                return count;
            }
            catch (Exception ex) {
                logger.Error(ex, $"Failed to clear all loop flags.");
                return 0;
            }
        }

        /// <summary>
        /// Returns all flags. Keys that cannot be parsed and entries that cannot be read are skipped.
        /// </summary>
        public static List<LoopFlag> GetAll(Vault vault) {
            var result = new List<LoopFlag>();
            if (vault == null) return result;
            try {
                var namedValues = vault.NamedValueStorageOperations.GetNamedValues(MFNamedValueType.MFAdminConfiguration, Store);

                foreach (string key in namedValues.Names) {
                    if (!TryParseKey(key, out int typeId, out int objectId)) {
                        logger.Warn($"Skipping unparsable loop registry key '{key}'.");
                        continue;
                    }
                    try {
                        // Each entry is parsed on its own, so one corrupt value does not hide the
                        // other flags.
                        var parsed = JsonConvert.DeserializeObject<LoopFlagValue>((string)namedValues[key]);
                        if (parsed == null) continue;
                        result.Add(new LoopFlag {
                            Key = key,
                            ObjectTypeId = typeId,
                            ObjectId = objectId,
                            DetectedUtc = parsed.DetectedUtc,
                            Reason = parsed.Reason,
                            ServerVersionsIn24h = parsed.ServerVersionsIn24h,
                            Source = parsed.Source
                        });
                    }
                    catch (Exception ex) {
                        logger.Warn($"Failed to parse loop registry entry '{key}': {ex.Message}");
                    }
                }
            }
            catch (Exception ex) {
                logger.Error(ex, $"Failed to read the loop registry.");
            }
            return result;
        }

        /// <summary>Test seam: reset the registry's in-process snapshot.</summary>
        internal static void ResetForTests() {
            lock (_lock) {
                _flaggedKeysSnapshot = new HashSet<string>(StringComparer.Ordinal);
                _snapshotUtc = DateTime.MinValue;
            }
        }

        /// <summary>Test seam: inject a key set and snapshot time so consumers can be verified without IPC.</summary>
        internal static void SeedSnapshotForTests(IEnumerable<string> keys, DateTime snapshotUtc) {
            lock (_lock) {
                _flaggedKeysSnapshot = new HashSet<string>(keys ?? Array.Empty<string>(), StringComparer.Ordinal);
                _snapshotUtc = snapshotUtc;
            }
        }
    }
}
