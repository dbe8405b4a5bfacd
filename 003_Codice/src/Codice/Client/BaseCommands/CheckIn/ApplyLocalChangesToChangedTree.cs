/*
 * Adds checkouts for a set of local paths to a tree of changed nodes, reading the workspace tree
 * under a reader lock. Apply creates a root node when no tree is given and wraps the tree and the
 * workspace root in the nested TreeOperations subclass. It calls Checkout on that wrapper for each
 * path, after converting the path to repository form, and returns the wrapper's tree. The nested
 * class answers child lookups and builds new nodes from workspace tree nodes; its remaining
 * overrides throw NotImplementedException.
 */
using System;
using System.Collections.Generic;

using Codice.Client.Commands;
using Codice.Client.Commands.Tree;
using Codice.Client.Commands.WkTree;
using Codice.Client.Common;
using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Tree;
using Codice.CM.WorkspaceServer.Tree;

namespace Codice.Client.BaseCommands.CheckIn
{
    class ApplyLocalChangesToChangedTree
    {
        internal static TreeChangedNode Apply(
            WorkspaceInfo wkInfo,
            TreeChangedNode changedTree,
            List<string> paths)
        {
            // With no paths the input is returned unchanged, even when it is null, and the
            // workspace tree is never read.
            if (paths == null || paths.Count == 0)
                return changedTree;

            IWorkspaceTreeHandler wkTreeHandler = CmConnection.Get().GetWorkspaceTreeHandler();
            // The lock covers the whole tree walk, and the finally block releases it even when
            // Checkout throws.
            wkTreeHandler.AcquireReaderLock(wkInfo);
            try
            {
                WorkspaceTreeNode wkRoot =
                    wkTreeHandler.UnsafeGetInternalWorkspaceTreeNode(wkInfo, wkInfo.ClientPath);

                // A missing tree gets a root with an empty name, the workspace root's revision and
                // status None, so the checkouts have a node to attach to.
                if (changedTree == null)
                    changedTree = new TreeChangedNode(
                        string.Empty, wkRoot.RevInfo, TreeNodeStatus.None);

                ShelveTreeOperationsForLocalChanges move =
                    new ShelveTreeOperationsForLocalChanges(changedTree, wkRoot);

                // Each client path is made relative to wkInfo.ClientPath in repository form,
                // because the wrapper walks the tree by repository paths.
                foreach (string path in paths)
                    move.Checkout(WorkspacePath.ClientToCM(path, wkInfo.ClientPath));

                // GetCurrentChangesTree hands back the instance passed to the constructor, so the
                // result is the given tree or the newly created root.
                return move.GetCurrentChangesTree();
            }
            finally
            {
                wkTreeHandler.ReleaseReaderLock(wkInfo);
            }
        }

        class ShelveTreeOperationsForLocalChanges : TreeOperations
        {
            internal ShelveTreeOperationsForLocalChanges(
                TreeChangedNode changedTree,
                WorkspaceTreeNode workspaceTree)
            {
                mChangedTree = changedTree;
                mWorkspaceTree = workspaceTree;
            }

            public override void CleanChanges()
            {
                throw new NotImplementedException();
            }

            protected internal override TreeChangedNode GetCurrentChangesTree()
            {
                return mChangedTree;
            }

            /// <summary>
            /// Resolves the path against both the current changes tree and the workspace root,
            /// through the base class overload that takes both trees.
            /// </summary>
            protected override TreeChangedNode ProcessTreeForNode(string cmpath)
            {
                return ProcessTreeForNode(
                    GetCurrentChangesTree(), mWorkspaceTree, cmpath);
            }

            protected override List<TreeChangedNode> ProcessTreeForChildren(
                string parentCmPath, HashSet<string> childrenNames)
            {
                throw new NotImplementedException();
            }

            /// <summary>
            /// Searches the children in order and returns the first whose name
            /// PathHelper.IsSameName accepts; it returns null when the node has no children or none
            /// match.
            /// </summary>
            protected override object GetTreeChildByName(string name, object node)
            {
                var wkNode = (WorkspaceTreeNode)node;
                if (wkNode.Children == null)
                    return null;

                foreach(var child in wkNode.Children)
                {
                    if (PathHelper.IsSameName(child.Name, name))
                        return child;
                }

                return null;
            }

            protected override Dictionary<string, object> GetTreeChildrenByNames(
                HashSet<string> names, object node)
            {
                throw new NotImplementedException();
            }

            /// <summary>
            /// The new node copies the workspace node's name and revision and is marked None,
            /// meaning it is unchanged.
            /// </summary>
            protected override TreeChangedNode BuildTreeChangedNodeFromTreeNode(object node)
            {
                var wkNode = (WorkspaceTreeNode)node;
                return new TreeChangedNode(wkNode.Name, wkNode.RevInfo, TreeNodeStatus.None);
            }

            readonly TreeChangedNode mChangedTree;
            readonly WorkspaceTreeNode mWorkspaceTree;
        }
    }
}
