/*
 * Caches local moves from a changed tree for IMovedFinder lookups such as MissingInfoBuilder's.
 * Build fills the cache once by walking the tree breadth first and keeping only moved-destination
 * nodes. Each one is stored by mount id, then item id, with its new parent item id and CM path.
 * GetMovedCount adds up the entries across all mounts.
 */
using System.Collections.Generic;

using Codice.Client.Commands;
using Codice.Client.Commands.Tree;
using Codice.Client.Common.Tree;
using Codice.CM.Common;
using Codice.CM.Common.Mount;

namespace Codice.Client.BaseCommands.Merge.Restorer.Finder
{
    public class MovedCachedFinder : IMovedFinder
    {
        private MovedCachedFinder()
        {
        }

        public static MovedCachedFinder Build(
            WorkspaceInfo wkInfo,
            TreeChangedNode chgTree,
            IWorkspaceWkNodeFinder wkNodeFinder)
        {
            var mvFinder = new MovedCachedFinder();

            // The cache is filled only here; a null changed tree leaves it empty, so every lookup
            // returns false.
            mvFinder.FillLocalMoved(chgTree);

            return mvFinder;
        }

        public bool TryGetMovedInfo(MountPointId mountId, object itemId, out MovedInfo mvInfo)
        {
            mvInfo = null;

            Dictionary<object, MovedInfo> mountMoved;
            // An unknown mount gives false and leaves mvInfo null.
            if (!mMoved.TryGetValue(mountId, out mountMoved))
                return false;

            return mountMoved.TryGetValue(itemId, out mvInfo);
        }

        /// <summary>
        /// This is the sum across mounts; mounts with 3 and 1 moved items give 4.
        /// </summary>
        public int GetMovedCount()
        {
            int count = 0;

            foreach (Dictionary<object, MovedInfo> mountMoved in mMoved.Values)
            {
                count += mountMoved.Count;
            }

            return count;
        }

        void FillLocalMoved(TreeChangedNode chgTree)
        {
            if (chgTree == null)
                return;

            Queue<TreeChangedNode> queue = new Queue<TreeChangedNode>();
            queue.Enqueue(chgTree);

            while (queue.Count > 0)
            {
                TreeChangedNode node = queue.Dequeue();

                // Only the destination side of a move is stored, so the cached path is where the
                // item now lives.
                if (node.Status == Codice.CM.Common.Tree.TreeNodeStatus.MovedDst)
                    AddLocalMoved(node);

                if (!node.HasChildren)
                    continue;

                foreach (TreeChangedNode child in node.Children)
                    queue.Enqueue(child);
            }
        }

        void AddLocalMoved(TreeChangedNode chgNode)
        {
            MountPointId mountId = TreeChangedMountPointResolver.GetMountPointId(chgNode);
            string cmPath = chgNode.GetCmPath();

            // The parent item id comes from the destination node's parent, so a moved-destination
            // node must have a parent.
            AddMoved(mountId, chgNode.ItemId, chgNode.Parent.ItemId, cmPath); 
        }

        void AddMoved(
            MountPointId mountId,
            object itemId,
            object parentItemId,
            string cmPath)
        {
            Dictionary<object, MovedInfo> mountMoved;
            if (!mMoved.TryGetValue(mountId, out mountMoved))
            {
                mountMoved = new Dictionary<object, MovedInfo>();
                mMoved[mountId] = mountMoved;
            }

            // When the same item id appears twice in one mount, the later node overwrites the
            // earlier entry.
            mountMoved[itemId] = new MovedInfo(parentItemId, cmPath);
        }

        Dictionary<MountPointId, Dictionary<object, MovedInfo>> mMoved =
            new Dictionary<MountPointId, Dictionary<object, MovedInfo>>();
    }

    /// <summary>
    /// This is an immutable pair of the new parent item id and the CM path of a moved item.
    /// </summary>
    public class MovedInfo
    {
        public MovedInfo(object parentItemId, string cmPath)
        {
            ParentItemId = parentItemId;
            CmPath = cmPath;
        }

        public readonly object ParentItemId;
        public readonly string CmPath;
    }
}
