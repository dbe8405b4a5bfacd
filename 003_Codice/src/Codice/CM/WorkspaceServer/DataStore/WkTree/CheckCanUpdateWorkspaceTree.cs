using System.Collections.Generic;

using Codice.Client.Commands.WkTree;

namespace Codice.CM.WorkspaceServer.DataStore.WkTree
{
    public static class CheckCanUpdateWorkspaceTree
    {
        //Checks the workspace tree to see if the changes made in it would allow
        //us to use the tree update process instead of rebuilding it.
        public static bool CheckWorkspaceTreeChanges(
            WorkspaceTreeNode wkTree, out List<WorkspaceTreeNode> result)
        {
            // The list is created before any early return so callers always get a non-null list,
            // empty when the whole tree is unchanged.
            result = new List<WorkspaceTreeNode>();

            // An unchanged root is taken to mean nothing below it changed either, so no
            // descendants are visited.
            if (wkTree.Change == WorkspaceTreeNode.ChangeType.None)
                return true;

            if(!ContainsOnlyAllowedChanges(wkTree))
                return false;

            Queue<WorkspaceTreeNode> queue = new Queue<WorkspaceTreeNode>();
            queue.Enqueue(wkTree);

            while (queue.Count > 0)
            {
                WorkspaceTreeNode current = queue.Dequeue();

                // Flags are combined, so a node may carry Changed together with other marks; only
                // the Changed bit decides whether it is reported.
                if (ContainsType(current.Change, WorkspaceTreeNode.ChangeType.Changed))
                {
                    //Xlinks would not affect the result, but they're not needed for the
                    //server so we don't want to add them to the files changed to be queried
                    if (XlinkWorkspaceTreeNode.IsXlinkWkNode(current))
                        return false;

                    //If a node is renamed or a file becomes a directory, it does not have a
                    //FileIndex assigned, which means it's probably moved somewhere else
                    if (current.FileIndex == WorkspaceTreeNode.NO_FILE_INDEX)
                        return false;

                    // Every node reported here has a real FileIndex and is not an xlink.
                    result.Add(current);
                }

                //Leaf node
                if (!current.HasChildren)
                    continue;

                foreach (WorkspaceTreeNode child in current.Children)
                {
                    // Unchanged children are skipped along with their whole subtree, which relies
                    // on a change mark always being set on each ancestor of a changed node.
                    if (child.Change == WorkspaceTreeNode.ChangeType.None)
                        continue;

                    // Disallowed marks are checked before enqueueing, so any such child fails the
                    // whole check without its subtree being visited.
                    if(!ContainsOnlyAllowedChanges(child))
                        return false;

                    queue.Enqueue(child);
                }
            }

            //If this is returned it means all changes contained in the tree are what we
            //request to the server in the CalculatePendingChangesState call
            return true;
        }

        //If a node contains any of these changes it means we cannot use the
        //update workspace tree process
        private static bool ContainsOnlyAllowedChanges(WorkspaceTreeNode node)
        {
            if (ContainsType(node.Change, WorkspaceTreeNode.ChangeType.Renamed))
                return false;

            if (ContainsType(node.Change, WorkspaceTreeNode.ChangeType.AddChild))
                return false;

            if (ContainsType(node.Change, WorkspaceTreeNode.ChangeType.ReplaceChild))
                return false;

            if (ContainsType(node.Change, WorkspaceTreeNode.ChangeType.DeleteChild))
                return false;

            if (ContainsType(node.Change, WorkspaceTreeNode.ChangeType.FileToDirTypeChange))
                return false;

            return true;
        }

        private static bool ContainsType(
            WorkspaceTreeNode.ChangeType types,
            WorkspaceTreeNode.ChangeType type)
        {
            // This is true only when every bit of type is set in types; with a single-bit flag it
            // is a plain membership test.
            return (types & type) == type;
        }
    }
}
