/*
 * Clears the change marks of a workspace tree after it has been saved, walking it breadth-first
 * from the root. A node whose change is None is skipped together with everything below it, so
 * descendants of an unchanged node are never visited.
 */
using System.Collections.Generic;

using Codice.Client.Commands.WkTree;

namespace Codice.CM.WorkspaceServer.DataStore.WkTree
{
    public static class CleanChangesAfterSaveWorkspaceTree
    {
        internal static void Clean(WorkspaceTreeNode wkTree)
        {
            if (wkTree.Change == WorkspaceTreeNode.ChangeType.None)
                return;

            // The root is cleaned before the walk because the loop cleans only children of
            // dequeued nodes.
            WorkspaceTreeNode.Raw.CleanChange(wkTree);

            //Leaf node
            if (!wkTree.HasChildren)
                return;

            Queue<WorkspaceTreeNode> queue = new Queue<WorkspaceTreeNode>();
            queue.Enqueue(wkTree);

            while (queue.Count > 0)
            {
                WorkspaceTreeNode current = queue.Dequeue();

                foreach (WorkspaceTreeNode child in current.Children)
                {
                    if (child.Change == WorkspaceTreeNode.ChangeType.None)
                        continue;

                    WorkspaceTreeNode.Raw.CleanChange(child);

                    //Leaf node
                    if (!child.HasChildren)
                        continue;

                    // Only changed nodes that have children are queued, so Children is read only
                    // on nodes that have them.
                    queue.Enqueue(child);
                }
            }
        }
    }
}
