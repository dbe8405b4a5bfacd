/*
 * Answers whether an item appears in the workspace's current change tree, per mount. Build walks
 * the tree once from the workspace root and records every node's item id under the mount it
 * belongs to; IsItemLoaded then only reads that map. A null tree gives an empty map, so every item
 * reads as not loaded.
 */
using System.Collections.Generic;

using Codice.CM.Common.Mount;
using Codice.Client.Commands.Merge;
using Codice.Client.Commands.Tree;

namespace Codice.CM.WorkspaceServer.DataStore.Merge
{
    class LoadedChangedChecker : ILoadedChecker
    {
        public bool IsItemLoaded(MountPointId mountId, object itemId)
        {
            Dictionary<object, object> itemsHashset;

            if (!mItemIdHashsetByMountId.TryGetValue(mountId, out itemsHashset))
                return false;

            return itemsHashset.ContainsKey(itemId);
        }

        /// <summary>
        /// Private, so instances come only from Build.
        /// </summary>
        LoadedChangedChecker(Dictionary<MountPointId, Dictionary<object, object>> itemHashsetByMount)
        {
            mItemIdHashsetByMountId = itemHashsetByMount;
        }

        internal static LoadedChangedChecker Build(TreeChangedNode wkCurrentChgTree)
        {
            return new LoadedChangedChecker(
                BuildItemHashsetByMount(wkCurrentChgTree));
        }

        static Dictionary<MountPointId, Dictionary<object, object>>
            BuildItemHashsetByMount(TreeChangedNode chgTree)
        {
            Dictionary<MountPointId, Dictionary<object, object>>
                itemHashsetByMount = new Dictionary<MountPointId, Dictionary<object, object>>();

            if (chgTree != null)
                FillItemHashsetByMount(chgTree, MountPointId.WORKSPACE_ROOT, itemHashsetByMount);

            return itemHashsetByMount;
        }

        static void FillItemHashsetByMount(
            TreeChangedNode chgNode,
            MountPointId parentMountId,
            Dictionary<MountPointId, Dictionary<object, object>> itemHashsetByMount)
        {
            // An xlinked node is recorded twice: its xlink GUID under the parent's mount, and its
            // own item under the xlink's mount, which also becomes the mount for all of its
            // children.
            if (chgNode.Xlinked)
                AddItem(parentMountId, chgNode.Xlink.GUID, itemHashsetByMount);

            MountPointId mountId = GetNodeMountId(chgNode, parentMountId);

            if (chgNode.RevInfo != null)
                AddItem(mountId, chgNode.RevInfo.ItemId, itemHashsetByMount);

            if (!chgNode.HasChildren)
                return;

            // Recursion goes as deep as the tree.
            foreach (TreeChangedNode child in chgNode.Children)
                FillItemHashsetByMount(child, mountId, itemHashsetByMount);
        }

        static MountPointId GetNodeMountId(TreeChangedNode chgNode, MountPointId parentMountId)
        {
            if (chgNode.Xlinked)
                return MountPointId.BuildForXlink(chgNode.Xlink.GUID, parentMountId);

            return parentMountId;
        }

        static void AddItem(
            MountPointId mountId,
            object itemId,
            Dictionary<MountPointId, Dictionary<object, object>> itemHashsetByMount)
        {
            Dictionary<object, object> itemsHashset;

            if (!itemHashsetByMount.TryGetValue(mountId, out itemsHashset))
            {
                itemsHashset = new Dictionary<object, object>();
                itemHashsetByMount.Add(mountId, itemsHashset);
            }

            // Assigning through the indexer instead of Add keeps a repeated item id from throwing;
            // the dictionary serves as a set and its values stay null.
            itemsHashset[itemId] = null;
        }

        Dictionary<MountPointId, Dictionary<object, object>> mItemIdHashsetByMountId;
    }
}
