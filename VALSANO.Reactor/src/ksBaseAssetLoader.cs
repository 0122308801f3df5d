/*
 * Resolves script assets by numeric id, full path or short name, and caches loaded instances per
 * id. Subclasses implement Load and fill m_paths and m_pathToIdMap, and fill m_nameToIdMap through
 * MapNameToId. Get checks the weak-reference cache, falls back to Load and stores the result
 * through CacheAsset, which stamps the id, path and prefab flag on the asset. Path and name
 * lookups resolve to ids and then reuse the id lookup. CreateInstance returns Clone() of the
 * cached asset instead of the cached object itself.
 */
using System.Collections.Generic;

namespace VALSANO.Reactor
{
    public abstract class ksBaseAssetLoader
    {
        /// <summary>
        /// Weak references let cached assets be garbage-collected once nothing else holds them;
        /// GetCached treats a dead reference as a miss.
        /// </summary>
        protected Dictionary<uint, System.WeakReference> m_cache =
            new Dictionary<uint, System.WeakReference>();

        /// <summary>
        /// An id needs an entry here before CacheAsset will cache its asset.
        /// </summary>
        protected Dictionary<uint, string> m_paths = new Dictionary<uint, string>();
        protected Dictionary<string, uint> m_pathToIdMap = new Dictionary<string, uint>();
        /// <summary>
        /// Several assets may share a short name, so each name maps to a list of ids in the order
        /// they were added.
        /// </summary>
        protected Dictionary<string, List<uint>> m_nameToIdMap = new Dictionary<string, List<uint>>();

        protected abstract T Load<T>(uint assetId, bool silent)
            where T : ksScriptAsset;

        public T Get<T>(uint assetId, bool silent = false)
            where T : ksScriptAsset
        {
            // Id 0 means no asset and always returns null.
            if (assetId != 0)
            {
                ksScriptAsset scriptAsset = GetCached(assetId);
                if (scriptAsset == null)
                {
                    // On a miss the loaded asset is cached even if it is not a T, and the as-cast
                    // below then returns null for the wrong type.
                    scriptAsset = Load<T>(assetId, silent);
                    CacheAsset(assetId, scriptAsset);
                }

                return scriptAsset as T;
            }

            return null;
        }

        public T Get<T>(string pathOrName)
            where T : ksScriptAsset
        {
            if (string.IsNullOrEmpty(pathOrName))
                return null;

            bool found = false;

            // A full path takes precedence over a short name. Lookups pass silent=true, so only
            // the summary warning below is logged.
            if (m_pathToIdMap.TryGetValue(pathOrName, out uint assetId))
            {
                found = true;

                T asset = Get<T>(assetId, true);
                if (asset != null)
                    return asset;
            }

            if (m_nameToIdMap.TryGetValue(pathOrName, out List<uint> ids))
            {
                found = true;

                // Returns the first id under this name whose asset loads as T, so with duplicate
                // names the id mapped earliest wins.
                foreach (uint id in ids)
                {
                    T asset = Get<T>(id, true);
                    if (asset != null)
                        return asset;
                }
            }

            // found tells an unknown string apart from a known one whose asset could not be loaded
            // as T.
            if (!found)
            {
                ksLog.Warning(this, "Could not find asset '" + pathOrName + "'.");
            }
            else
            {
                ksLog.Warning(this, "Could not load asset '" +
                    pathOrName + "' as type '" + typeof(T).FullName + "'.");
            }

            return null;
        }

        public T CreateInstance<T>(uint assetId, bool silent = false)
            where T : ksScriptAsset
        {
            T asset = Get<T>(assetId, silent);
            // The caller gets a clone, and the cached asset stays registered as the prefab.
            if (asset != null)
                return asset.Clone() as T;

            return null;
        }

        public T CreateInstance<T>(string pathOrName)
            where T : ksScriptAsset
        {
            T asset = Get<T>(pathOrName);
            if (asset != null)
                return asset.Clone() as T;

            return null;
        }

        public bool Unload(ksScriptAsset asset)
        {
            // Only the exact object held in the cache is unloaded; a clone or stale copy with the
            // same id leaves the cache untouched.
            if (asset == null || !asset.IsPrefab)
                return false;

            ksScriptAsset loadedAsset = GetCached(asset.AssetId);
            if (asset != loadedAsset)
                return false;

            m_cache.Remove(asset.AssetId);
            asset.IsPrefab = false;
            return true;
        }

        public uint GetId(string pathOrName, bool fullPathOnly = false)
        {
            // TryGetValue leaves assetId at 0 on a miss, so with fullPathOnly an unknown path
            // returns 0 without trying names.
            if (m_pathToIdMap.TryGetValue(pathOrName, out uint assetId) || fullPathOnly)
            {
                return assetId;
            }

            if (m_nameToIdMap.TryGetValue(pathOrName, out List<uint> ids))
            {
                // An ambiguous name returns 0 after the warning rather than picking one of the
                // ids.
                if (ids.Count == 1)
                {
                    return ids[0];
                }

                ksLog.Warning(this, "There are multiple assets named '" + pathOrName +
                    "'. Use the full path to disambiguate.");
            }

            return 0;
        }

        public string GetPath(uint assetId)
        {
            m_paths.TryGetValue(assetId, out string assetPath);
            return assetPath;
        }

        protected void MapNameToId(string name, uint id)
        {
            if (!m_nameToIdMap.TryGetValue(name, out List<uint> ids))
            {
                ids = new List<uint>();
                m_nameToIdMap[name] = ids;
            }

            // Ids are appended without a duplicate check.
            ids.Add(id);
        }

        protected ksScriptAsset GetCached(uint assetId)
        {
            if (!m_cache.TryGetValue(assetId, out System.WeakReference weakRef) || !weakRef.IsAlive)
                return null;

            return weakRef.Target as ksScriptAsset;
        }

        protected void CacheAsset(uint assetId, ksScriptAsset asset)
        {
            if (assetId == 0 || asset == null)
                return;

            if (!m_paths.TryGetValue(assetId, out string assetPath))
            {
                ksLog.Warning(this, "Cannot cache asset " +
                    assetId + " without an associated asset path.");

                return;
            }

            ksScriptAsset loadedAsset = GetCached(assetId);
            // A different live asset under the same id is demoted from prefab before the new one
            // replaces it; the same object is left as it is.
            if (loadedAsset != null)
            {
                if (loadedAsset == asset)
                    return;

                ksLog.Warning(this, "Replacing cached asset " + assetId + ".");
                loadedAsset.IsPrefab = false;
            }

            m_cache[assetId] = new System.WeakReference(asset);

            asset.AssetId = assetId;
            asset.AssetPath = assetPath;
            asset.IsPrefab = true;
        }
    }
}
