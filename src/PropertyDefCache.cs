using MFilesAPI;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ConsultingPropertyCalculator
{
    /// <summary>
    /// A cache to catch PropertyDef objects, as once we have to start doing a lot of material changes we need to stop 
    /// querying for them to prevent pauses and improve performance.
    /// The cache refreshes itself once it is older than its maximum age, or when an unknown id is requested.
    /// </summary>
    public class PropertyDefCache
    {
        /// <summary>
        /// All state is static, so one cache and one vault are shared by every caller in the
        /// process.
        /// </summary>
        private static readonly object _lock = new object();
        private static DateTime _lastRefresh = DateTime.MinValue;
        private static readonly TimeSpan _maxAge = TimeSpan.FromMinutes(30);


        private static Vault cacheVault;
        private static PropertyDefCache currentCache = null;

        IReadOnlyDictionary<int, PropertyDef> propertyDefs = new Dictionary<int, PropertyDef>();

        private PropertyDefCache(IReadOnlyDictionary<int, PropertyDef> propertyDefs)
        {
            this.propertyDefs = propertyDefs;
        }

        public static PropertyDefCache GetCache(Vault vault, bool forceUpdate = false)
        {
            lock (_lock)
            {
                // The first vault seen is kept for id-miss refreshes; later vaults are used only
                // for age or forced refreshes and never replace it.
                if (cacheVault == null)
                {
                    cacheVault = vault;
                }

                bool isStale = DateTime.UtcNow - _lastRefresh > _maxAge;
                // Non-short-circuit | is harmless here because every operand is a plain bool.
                if ((currentCache == null) | forceUpdate | isStale)
                {
                    // ToDictionary throws on duplicate IDs; the whole map is rebuilt, never
                    // merged.
                    var propertyDefsDict = vault.PropertyDefOperations.GetPropertyDefs().Cast<PropertyDef>().ToDictionary(x => x.ID, x => x);
                    if (currentCache == null)
                    {
                        currentCache = new PropertyDefCache(propertyDefsDict);
                    }
                    else
                    {
                        // The instance is reused so references callers already hold pick up the
                        // new map.
                        currentCache.propertyDefs = propertyDefsDict;
                    }
                    _lastRefresh = DateTime.UtcNow;
                }

                return currentCache;
            }
        }

        public PropertyDef GetPropertyDef(int id)
        {
            if (!propertyDefs.ContainsKey(id))
            {
                // An unknown id forces a full reload, so repeated lookups of an id that does not
                // exist query the vault every time.
                GetCache(cacheVault, true);
            }

            // Still no hope?
            if (!propertyDefs.ContainsKey(id))
            {
                return null;
            }

            return propertyDefs[id];
        }
    }
}
