/*
 * Builds a lookup of workspace item ids grouped by mount point for a list of selected paths.
 * FromWorkspace gets the workspace tree below each path and walks it depth first, adding the id of
 * every node, including the node for the path itself, to the set for its mount point. Children
 * that are xlinks switch the walk to a mount id built from the xlink GUID and the enclosing mount.
 * All paths share one dictionary, so overlapping selections store each id once per mount.
 */
using System.Collections.Generic;

using Codice.Client.Common;
using Codice.Client.Commands;
using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Update.Partial;

namespace Codice.Client.GameUI.Update
{
    public static class BuildSelectedItemsCache
    {
        public static SelectedItemsCache FromWorkspace(
            WorkspaceInfo wkInfo,
            List<string> paths)
        {
            Dictionary<MountPointId, HashSet<object>> cache =
                new Dictionary<MountPointId, HashSet<object>>();

            IWorkspaceTreeHandler wkTree = CmConnection.Get().
                GetWorkspaceTreeHandler();

            foreach (string path in paths)
                RecursiveAddItemToCache(wkInfo, path, wkTree, cache);

            return new SelectedItemsCache(cache);
        }

        static void RecursiveAddItemToCache(
            WorkspaceInfo wkInfo,
            string path,
            IWorkspaceTreeHandler wkTree,
            Dictionary<MountPointId, HashSet<object>> cache)
        {
            Codice.Client.Commands.WkTree.WorkspaceTreeNode node =
                wkTree.GetWorkspaceTree(wkInfo, path, true);

            // A path with no workspace tree node adds nothing and is skipped without error.
            if(node == null)
                return;

            MountPointWithPath mountWithPath = wkTree.GetMountPointFromPath(
                wkInfo, path);

            RecursiveAddWkTreeNodeToCache(wkTree, node, mountWithPath.Id, cache);
        }

        static void RecursiveAddWkTreeNodeToCache(
            IWorkspaceTreeHandler wkTree,
            Codice.Client.Commands.WkTree.WorkspaceTreeNode node,
            MountPointId mountId,
            Dictionary<MountPointId, HashSet<object>> cache)
        {
            AddNodeToCache(node.RevInfo.ItemId, mountId, cache);

            if (!node.HasChildren)
                return;

            // An xlink child and everything below it are keyed under the nested mount id, while
            // ordinary children keep the parent's mount id.
            foreach (Codice.Client.Commands.WkTree.WorkspaceTreeNode child in node.Children)
            {
                MountPointId mountIdToProcess =
                    Codice.Client.Commands.WkTree.XlinkWorkspaceTreeNode.
                    IsXlinkWkNode(child) ?
                    MountPointId.BuildForXlink(
                        Codice.Client.Commands.WkTree.XlinkWorkspaceTreeNode.GetXlink(child).GUID,
                        mountId) :
                    mountId;

                RecursiveAddWkTreeNodeToCache(wkTree, child, mountIdToProcess, cache);
            }
        }

        static void AddNodeToCache(
            long itemId,
            MountPointId mountId,
            Dictionary<MountPointId, HashSet<object>> cache)
        {
            HashSet<object> ids;
            // The set for a mount is created the first time that mount is seen. Ids are stored as
            // boxed longs, and HashSet ignores an id that is already present.
            if (!cache.TryGetValue(mountId, out ids))
            {
                ids = new HashSet<object>();
                cache.Add(mountId, ids);
            }

            ids.Add(itemId);
        }
    }
}
