/*
 * Records an xlink whose target cannot be resolved in the workspace tree without fetching content
 * for it. UpdateUnresolvedXlink first writes the node, reusing the workspace revision info when
 * there is one or synthesising a placeholder, and this step assigns node.WkNode. It then walks
 * that entry and everything below it breadth-first, flagging each one as visited. The order
 * matters because the walk starts from the WkNode the first step assigns.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common.Tree;
using Codice.Client.Commands.Xlinks;
using Codice.Client.Commands.WkTree;
using Codice.Client.Common;

namespace Codice.Client.BaseCommands.Update
{
    internal class UnresolvedXlinkUpdater
    {
        internal UnresolvedXlinkUpdater(UpdateCommonData updData)
        {
            mUpdateData = updData;
        }

        internal static bool IsUnresolvedXlink(TreeNode node)
        {
            if (!XlinkTreeNode.IsXlinkNode(node))
                return false;

            return ClientXlink.IsUnresolvedClientXlink(XlinkTreeNode.GetXlink(node));
        }

        internal void UpdateUnresolvedXlink(UpdateNode node)
        {
            DoUpdateUnresolvedNode(node);
            MarkUnresolvedContentAsVisited(node);
        }

        void DoUpdateUnresolvedNode(UpdateNode node)
        {
            // An existing workspace revision replaces the tree's revision, so the entry keeps what
            // was previously recorded.
            if (node.WkNode != null)
                node.TreeNode.RevInfo = node.WkNode.RevInfo;

            if (node.TreeNode.RevInfo == null)
            {
                // The placeholder uses id 0 and changeset 0, -1 for parent and branch, the current
                // user as owner, and the current UTC time.
                node.TreeNode.RevInfo = new Codice.CM.Common.RevisionInfo();
                node.TreeNode.RevInfo.Id = 0;
                node.TreeNode.RevInfo.ParentId = -1;
                node.TreeNode.RevInfo.BranchId = -1;
                node.TreeNode.RevInfo.Owner = UserInfo.Get().GetCurrentSEID();
                node.TreeNode.RevInfo.Changeset = 0;
                node.TreeNode.RevInfo.UtcTimeStamp = DateTime.UtcNow;
            }

            node.WkNode = mUpdateData.WkTree.UpdateWorkspaceNode(
                node, null);
        }

        void MarkUnresolvedContentAsVisited(UpdateNode node)
        {
            Queue<WorkspaceTreeNode> queue = new Queue<WorkspaceTreeNode>();

            queue.Enqueue(node.WkNode);

            while (queue.Count > 0)
            {
                WorkspaceTreeNode wkNode = queue.Dequeue();

                wkNode.bVisited = true;

                if (wkNode.Children == null)
                    continue;

                foreach (WorkspaceTreeNode childWkNode in wkNode.Children)
                    queue.Enqueue(childWkNode);
            }
        }

        UpdateCommonData mUpdateData;
    }
}
