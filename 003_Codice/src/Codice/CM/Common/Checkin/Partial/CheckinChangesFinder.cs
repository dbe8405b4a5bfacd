/*
 * Indexes a changed tree by mount and item id, so checkin code can look up nodes, paths, checkin
 * data and changed status. Build fills the index once, recursively. The walk skips moved sources
 * and opens a separate mount for each xlink that has children. A parent cache filled during the
 * same walk lets paths be rebuilt from any node up to the root. All lookups return null, false or
 * an empty list for unknown mounts or items.
 */
using System.Collections.Generic;

using Codice.CM.Common.Tree;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Checkin.Partial.DifferencesApplier;

namespace Codice.CM.Common.Checkin.Partial
{
    public class CheckinChangesFinder<T> :
        IChangesFinder,
        ILocalCmPathResolver,
        IUpdateCiDataFsProtection
        where T : ChangedNode
    {
        /// <summary>
        /// Maps each mount id to its item-id-to-node map; the workspace root mount is always
        /// present after Build.
        /// </summary>
        readonly Dictionary<MountPointId, Dictionary<object, T>> mItemCache;
        /// <summary>
        /// Child-to-parent links, used to build full paths.
        /// </summary>
        readonly ParentNodeCache<T> mParentNodeCache;

        /// <summary>
        /// Construction is only possible here, so every instance has a filled cache.
        /// </summary>
        public static CheckinChangesFinder<T> Build(T chgTree)
        {
            CheckinChangesFinder<T> result = new CheckinChangesFinder<T>();
            result.FillCache(chgTree);
            return result;
        }

        public CheckinItemData GetCiData(
            MountPointId mountId,
            object itemId)
        {
            T chg = GetChgNode(mountId, itemId);

            if (chg == null)
                return null;

            return chg.CheckinData;
        }

        public bool IsItemChanged(
            MountPointId mountId,
            object itemId)
        {
            Dictionary<object, T> mountItemChanges;
            if (!mItemCache.TryGetValue(mountId, out mountItemChanges))
                return false;

            return mountItemChanges.ContainsKey(itemId);
        }

        /// <summary>
        /// Only files from confirmed mounts are returned; deleted items, moved sources and
        /// directories are excluded.
        /// </summary>
        public List<string> GetConfirmedFilePaths(
            string basePath,
            char pathSeparator,
            ConfirmedMounts confirmedMounts)
        {
            basePath = GetCleanBasePathToCombine(basePath, pathSeparator);

            List<string> result = new List<string>();

            foreach (MountPointId mountId in mItemCache.Keys)
            {
                if (!confirmedMounts.IsConfirmed(mountId))
                    continue;

                Dictionary<object, T> mountItemCache = mItemCache[mountId];

                foreach (T current in mountItemCache.Values)
                {
                    if (current.Deleted || current.MovedSrc)
                        continue;

                    if (current.IsDirectory())
                        continue;

                    result.Add(basePath + GetNodePath.GetFullPath(current, mParentNodeCache, pathSeparator));
                }
            }

            return result;
        }

        internal string GetChangePath(
            string basePath,
            char pathSeparator,
            MountPointId mountId,
            object itemId)
        {
            T chg = GetChgNode(mountId, itemId);

            if (chg == null)
                return null;

            basePath = GetCleanBasePathToCombine(basePath, pathSeparator);

            return basePath + GetNodePath.GetFullPath(chg, mParentNodeCache, pathSeparator);
        }

        internal string GetChangeCmPath(
            MountPointId mountId,
            object itemId)
        {
            T chg = GetChgNode(mountId, itemId);

            if (chg == null)
                return null;

            return GetNodePath.GetFullCmPath(chg, mParentNodeCache);
        }

        internal MountPointWithPath GetXlinkMountPointWithPath(MountPointId mountId)
        {
            // An xlink mount's node lives in its parent mount, keyed by the mount's own Id.
            T chg = GetChgNode(mountId.Parent, mountId.Id);
            if (chg == null)
                return null;

            return new MountPointWithPath(
                mountId,
                chg.Xlink.RepSpec,
                GetNodePath.GetFullCmPath(chg, mParentNodeCache));
        }

        /// <summary>
        /// Returns a new list, so callers can modify it without affecting the cache.
        /// </summary>
        internal List<T> GetChangesByMount(MountPointId mountId)
        {
            Dictionary<object, T> mountItemCache;
            if (!mItemCache.TryGetValue(mountId, out mountItemCache))
                return new List<T>(0);

            return new List<T>(mountItemCache.Values);
        }

        string ILocalCmPathResolver.GetItemCmPath(
            MountPointId mountId, object itemId)
        {
            T chg = GetChgNode(mountId, itemId);

            if (chg == null)
                return null;

            return GetNodePath.GetFullCmPath(chg, mParentNodeCache);
        }

        /// <summary>
        /// Silently ignores items that are not cached or have no checkin data.
        /// </summary>
        void IUpdateCiDataFsProtection.Update(
            MountPointId mountId, object itemId, int fsProtection)
        {
            T chg = GetChgNode(mountId, itemId);

            if (chg == null || chg.CheckinData == null)
                return;

            chg.CheckinData.ItemFSProtection = fsProtection;
        }

        T GetChgNode(MountPointId mountId, object itemId)
        {
            Dictionary<object, T> mountItemCache;
            if (!mItemCache.TryGetValue(mountId, out mountItemCache))
                return null;

            T result;
            if (mountItemCache.TryGetValue(itemId, out result))
                return result;

            return null;
        }

        CheckinChangesFinder()
        {
            mItemCache = new Dictionary<MountPointId, Dictionary<object, T>>();
            mParentNodeCache = new ParentNodeCache<T>();
        }

        void FillCache(T chgTree)
        {
            Dictionary<object, T> wkCache = new Dictionary<object, T>();
            mItemCache.Add(MountPointId.WORKSPACE_ROOT, wkCache);
            FillCache(MountPointId.WORKSPACE_ROOT, chgTree, wkCache);
        }

        void FillCache(
            MountPointId mountId,
            T chgNode,
            Dictionary<object, T> mountItemCache)
        {
            // A moved source and its whole subtree stay out of the index, so only the destination
            // side of a move can be found.
            if (chgNode.MovedSrc)
                return;

            AddNodeToCache(chgNode, mountItemCache);

            if (!chgNode.HasChildren)
                return;

            // Only an xlink with children gets its own mount; a childless xlink stays only in its
            // parent's map. Adding a mount id that is already present throws.
            if (chgNode.Xlinked)
            {
                mountId = MountPointId.BuildForXlink(chgNode.Xlink.GUID, mountId);
                mountItemCache = new Dictionary<object, T>();
                mItemCache.Add(mountId, mountItemCache);

                // The xlink node is also keyed by its RevInfo item id in its own mount, which is
                // the key used when the mount root is looked up.
                mountItemCache.Add(chgNode.RevInfo.ItemId, chgNode);
            }

            foreach (T child in chgNode.Children)
            {
                mParentNodeCache.SetNodeParent(child, chgNode);
                FillCache(mountId, child, mountItemCache);
            }
        }

        /// <summary>
        /// Drops one trailing separator so it is not doubled when joined. With '/' as separator,
        /// "/wk/" becomes "/wk", and an empty base path stays empty.
        /// </summary>
        static string GetCleanBasePathToCombine(string basePath, char pathSeparator)
        {
            if (basePath.Length > 0 && basePath[basePath.Length - 1] == pathSeparator)
                return basePath.Substring(0, basePath.Length - 1);

            return basePath;
        }

        /// <summary>
        /// A duplicate item id is allowed only for a copied/deleted pair, and the copied node wins
        /// whichever comes first. Any other duplicate throws.
        /// </summary>
        static void AddNodeToCache(T toCache, Dictionary<object, T> cache)
        {
            T found;

            if (!cache.TryGetValue(toCache.ItemId, out found))
            {
                cache.Add(toCache.ItemId, toCache);
                return;
            }

            if (found.Copied && toCache.Deleted)
                return;

            if (found.Deleted && toCache.Copied)
            {
                cache[toCache.ItemId] = toCache;
                return;
            }

            throw new System.Exception(
                "Unexpected duplicated item found in changed tree.");
        }
    }
}
