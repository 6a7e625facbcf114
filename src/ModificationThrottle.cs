using System;
using MFiles.VAF.Common;
using MFilesAPI;

namespace ConsultingPropertyCalculator {
    /// <summary>
    /// Throttle that defers object modification while the server is bursting new versions. A version
    /// counts as server-made when its "Last modified by (user)" ID is negative; versions made by users
    /// never cause a deferral.
    /// </summary>
    public static class ModificationThrottle {
        /// <summary>
        /// The maker and modification time of one object version.
        /// </summary>
        public struct VersionMaker {
            public int UserId;
            public DateTime LastModifiedUtc;
        }

        /// <summary>
        /// True when the latest version was made by the server less than <paramref name="thresholdSeconds"/> ago.
        /// </summary>
        public static bool ShouldDefer(int lastModifiedByUserId, DateTime lastModifiedUtc, DateTime nowUtc, int thresholdSeconds) {
            // A threshold of zero or less turns throttling off.
            if (thresholdSeconds <= 0) return false;
            if (lastModifiedByUserId >= 0) return false;
            // Defers only while the server save is newer than the threshold. With a threshold of
            // 10 and a save at 12:00:00, it defers until 12:00:10, exclusive.
            return nowUtc < lastModifiedUtc.AddSeconds(thresholdSeconds);
        }

        /// <summary>
        /// True when the newest <paramref name="serverVersionTolerance"/> versions (at least one) are all
        /// server-made and were modified within the last <paramref name="thresholdSeconds"/>.
        /// </summary>
        public static bool ShouldDefer(int newestVersion, DateTime nowUtc, int thresholdSeconds, int serverVersionTolerance,
            Func<int, VersionMaker?> getVersion) {
            if (thresholdSeconds <= 0 || getVersion == null) return false;

            // A tolerance below 1 is raised to 1, so a single recent server version is always
            // enough.
            var tolerance = serverVersionTolerance < 1 ? 1 : serverVersionTolerance;
            var windowStartUtc = nowUtc.AddSeconds(-thresholdSeconds);
            var serverVersionCount = 0;

            for (var version = newestVersion; version >= 1; version--) {
                var maker = getVersion(version);
                // Walks from the newest version down and stops at the first gap, old version or
                // human version. Only an unbroken run of recent server versions counts.
                if (!maker.HasValue || maker.Value.LastModifiedUtc <= windowStartUtc || maker.Value.UserId >= 0) break;

                serverVersionCount++;
                if (serverVersionCount >= tolerance) return true;
            }

            return false;
        }

        /// <summary>
        /// Reads "Last modified by (user)" of the object, first from the version's base properties and
        /// then from its current properties. Returns false when it cannot be read.
        /// </summary>
        public static bool TryGetLastModifiedByUserId(ObjVerEx obj, out int userId) {
            userId = 0;
            if (obj == null) return false;

            const int lastModifiedByPropId = (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefLastModifiedBy;
            try {
                // The version's base properties are tried before the current properties, which may
                // hold a different value.
                var baseProperties = obj.Info?.BaseProperties;
                if (baseProperties != null) {
                    var idx = baseProperties.IndexOf(lastModifiedByPropId);
                    if (idx != -1) {
                        var baseProp = baseProperties[idx];
                        if (baseProp != null && !baseProp.TypedValue.IsNULL()) {
                            userId = baseProp.TypedValue.GetLookupID();
                            return true;
                        }
                    }
                }

                // Any exception falls through to return false, so callers treat an unreadable
                // maker as unknown.
                if (obj.HasProperty(lastModifiedByPropId)) {
                    var prop = obj.GetProperty(lastModifiedByPropId);
                    if (prop != null && !prop.TypedValue.IsNULL()) {
                        userId = prop.TypedValue.GetLookupID();
                        return true;
                    }
                }
            }
            catch {
            }

            return false;
        }
    }
}
