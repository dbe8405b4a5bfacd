/*
 * Indexes a tree of changed nodes so callers can find a node by mount point and item id, or by
 * xlink GUID, and rebuild its workspace path. Build walks the tree once, depth first, giving every
 * child a parent link. The subtree under an xlinked node is filed under a separate mount id made
 * by MountPointId.BuildForXlink. Lookups never create mount entries, so an unknown mount gives
 * null or false, and nothing here changes the indexes after Build.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common.Mount;

namespace Codice.CM.Common.Tree.Partial
{
    public class ChangedCache<T>
        where T : ChangedNode
    {
        private ChangedCache(char wkPathSeparator)
        {
            mWkPathSeparator = wkPathSeparator;
        }

        public static ChangedCache<T> Build(MountPointId mountId, T changedTree, char wkPathSeparator)
        {
            ChangedCache<T> result = new ChangedCache<T>(wkPathSeparator);
            result.CacheChangedTree(mountId, changedTree);
            return result;
        }

        internal bool IsChanged(MountPointId mountId, long itemId)
        {
            return GetChangedNode(mountId, itemId) != null;
        }

        internal bool IsChanged(MountPointId mountId, long itemId, out string relativeWkPath)
        {
            T changedNode = GetChangedNode(mountId, itemId);

            if (changedNode == null)
            {
                relativeWkPath = null;
                return false;
            }

            relativeWkPath = GetRelativeWkPath(changedNode);
            return true;
        }

        /// <summary>
        /// Checks only the children of the parent as it appears in the changed tree, using the
        /// caller's comparison, and returns the first match. It gives false when the parent is not
        /// cached or has no children.
        /// </summary>
        internal bool IsNameUsedByChanged(
            string newChildName,
            MountPointId mountId,
            long parentItemId,
            StringComparison nameComparison,
            out T changedChild)
        {
            changedChild = null;

            T parentNode = GetChangedNode(mountId, parentItemId);
            if (parentNode == null)
                return false;

            if (!parentNode.HasChildren)
                return false;

            foreach (T child in parentNode.Children)
            {
                if (!newChildName.Equals(child.Name, nameComparison))
                    continue;

                changedChild = child;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Drops the first character of the full path, so "/src/a.c" becomes "src/a.c", and an
        /// empty or one-character path becomes empty.
        /// </summary>
        internal string GetRelativeWkPath(T changed)
        {
            string fullWkPath = GetNodePath.GetFullPath<T>(
                changed, mParentCache, mWkPathSeparator);

            if (string.IsNullOrEmpty(fullWkPath) || fullWkPath.Length == 1)
                return string.Empty;

            return fullWkPath.Substring(1);
        }

        internal T GetChangedNode(MountPointId mountId, long itemId)
        {
            MountCache mountCache = GetMountCache(mountId, false);

            if (mountCache == null)
                return null;

            if (mountCache.NodeByItemId.TryGetValue(itemId, out T nodeFound))
                return nodeFound;

            return null;
        }

        internal bool TryGetParentChangedNode(T changed, out T parent)
        {
            return mParentCache.TryGetParent(changed, out parent);
        }

        internal T GetChangedXlinkNode(MountPointId mountId, Guid xlinkGuid)
        {
            MountCache mountCache = GetMountCache(mountId, false);

            if (mountCache == null)
                return null;

            if (mountCache.NodeByXlinkGuid.TryGetValue(xlinkGuid, out T nodeFound))
                return nodeFound;

            return null;
        }

        /// <summary>
        /// Nodes flagged MovedSrc or lacking revision info are not indexed by item id, yet their
        /// children are still visited. A repeated item id in one mount overwrites the earlier node.
        /// An xlinked child is indexed by GUID in the current mount, but its item id and its
        /// subtree go under the xlink mount.
        /// </summary>
        private void CacheChangedTree(MountPointId mountId, T changedNode)
        {
            if (changedNode == null)
                return;

            MountCache mountCache = GetMountCache(mountId, true);

            if (!changedNode.MovedSrc && changedNode.RevInfo != null)
                mountCache.NodeByItemId[changedNode.RevInfo.ItemId] = changedNode;

            if (!changedNode.HasChildren)
                return;

            foreach (T child in changedNode.Children)
            {
                mParentCache.SetNodeParent(child, changedNode);

                MountPointId childMountId = GetMountIdForChangedNode(mountId, child);

                if (child.Xlinked)
                    mountCache.NodeByXlinkGuid[child.Xlink.GUID] = child;

                CacheChangedTree(childMountId, child);
            }
        }

        /// <summary>
        /// Queries pass false, so a miss stays a miss; only the build pass creates entries.
        /// </summary>
        private MountCache GetMountCache(MountPointId mountId, bool bCreateIfNotExist)
        {
            if (mChangedCache.TryGetValue(mountId, out MountCache mountCache))
                return mountCache;

            if (!bCreateIfNotExist)
                return null;

            mountCache = new MountCache();
            mChangedCache.Add(mountId, mountCache);
            return mountCache;
        }

        private class MountCache
        {
            internal readonly Dictionary<long, T> NodeByItemId =
                new Dictionary<long, T>();
            internal readonly Dictionary<Guid, T> NodeByXlinkGuid =
                new Dictionary<Guid, T>();
        }

        /// <summary>
        /// Nested xlinks chain, because the new id is built from the xlink GUID and the enclosing
        /// mount id.
        /// </summary>
        static MountPointId GetMountIdForChangedNode(MountPointId mountId, T node)
        {
            if (!node.Xlinked)
                return mountId;

            return MountPointId.BuildForXlink(node.Xlink.GUID, mountId);
        }

        readonly char mWkPathSeparator;
        readonly Dictionary<MountPointId, MountCache> mChangedCache =
            new Dictionary<MountPointId, MountCache>();
        readonly ParentNodeCache<T> mParentCache = new ParentNodeCache<T>();
    }
}
