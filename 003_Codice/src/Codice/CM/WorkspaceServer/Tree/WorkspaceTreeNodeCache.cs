using System.Collections.Generic;

using Codice.CM.Common;
using Codice.Client.Commands.WkTree;

namespace Codice.CM.WorkspaceServer.Tree
{
    /// <summary>
    /// Maps node paths to nodes under one lock.
    /// </summary>
    internal class WorkspaceTreeNodeCache
    {
        internal WorkspaceTreeNode GetWorkspaceTreeNode(string nodePath)
        {
            lock (mSyncLock)
            {
                if (mTreeNodes.TryGetValue(nodePath, out WorkspaceTreeNode node))
                    return node;

                return null;
            }
        }

        /// <summary>
        /// Saves the node and its non-directory children under "path/name" keys; for example "/src"
        /// with file "a.cs" also stores "/src/a.cs". Child directories are skipped. Children must
        /// have revision info.
        /// </summary>
        internal void SaveWorkspaceTreeNode(
            string nodePath, WorkspaceTreeNode node)
        {
            lock (mSyncLock)
            {
                mTreeNodes[nodePath] = node;

                if (!node.HasChildren)
                    return;

                foreach (WorkspaceTreeNode child in node.Children)
                {
                    if (child.RevInfo.Type == EnumRevisionType.enDirectory)
                        continue;

                    // This method handles a special case of node cache
                    // warming. The goal is of course performance, only.
                    //
                    // We sacrifice legacy support (which was quite low anyway):
                    //
                    // For directories, we save the node, but not its children,
                    // following legacy behaviour.
                    //
                    // For files we save the directory node containing them,
                    // but not the files, which will be cached by several
                    // code snippets, like bulk loading revision ids...

                    mTreeNodes[nodePath + "/" + child.Name] = child;
                }
            }
        }

        /// <summary>
        /// Swaps in a new map instead of clearing the old one.
        /// </summary>
        internal void Clean()
        {
            lock (mSyncLock)
            {
                mTreeNodes = new Dictionary<string, WorkspaceTreeNode>();
            }
        }

        Dictionary<string, WorkspaceTreeNode> mTreeNodes =
            new Dictionary<string, WorkspaceTreeNode>();

        object mSyncLock = new object();
    }
}
