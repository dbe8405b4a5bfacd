// PlasticWkTree calls SerializeWorkspaceContentAsWorkspaceTree. It writes the in-memory workspace
// content (the Node tree) as a plastic.wktree file by turning the controlled part of the tree into
// the WorkspaceTreeNode tree that 003's writers (WriteWorkspaceTree for versions 9 to 11,
// WriteLegacyWorkspaceTree for version 8) already know how to store. It is the inverse of
// UpdateWorkspaceContentFromWorkspaceTree.
using System.Collections.Generic;
using System.IO;

using Codice.Client.Commands.WkTree;
using Codice.CM.WorkspaceServer.DataStore.WkTree;

using VcsTray.Vfs.Writable.Tree;

namespace VcsTray.Vfs.Writable.WkTree
{
    internal static class SerializeWorkspaceContentAsWorkspaceTree
    {
        /// <summary>
        /// Writes the tree in the fixed-size binary format of the given version (9, 10 or 11).
        /// </summary>
        internal static void Serialize(
            Node tree,
            long csetId,
            FileStream fileStream,
            byte[] buffer,
            byte version)
        {
            WorkspaceTreeNode wkTree = BuildWorkspaceTree(tree);

            if (wkTree == null)
                return;

            WriteWorkspaceTree.Write(wkTree, csetId, fileStream, buffer, version);
        }

        internal static class Legacy
        {
            /// <summary>
            /// Writes the tree in the legacy version 8 format.
            /// </summary>
            internal static void Serialize(Node tree, long csetId, FileStream fileStream)
            {
                WorkspaceTreeNode wkTree = BuildWorkspaceTree(tree);

                if (wkTree == null)
                    return;

                WriteLegacyWorkspaceTree.Write(wkTree, csetId, fileStream);
            }
        }

        /// <summary>
        /// Only controlled nodes go into the workspace tree: private files and directories are not
        /// part of it, so a private node and everything under it is left out. A tree whose root is
        /// not controlled yields null (nothing to write).
        /// </summary>
        internal static WorkspaceTreeNode BuildWorkspaceTree(Node root)
        {
            if (root == null || !root.IsControlled())
                return null;

            WorkspaceTreeNode wkRoot = BuildWorkspaceTreeNode(root);

            // Breadth first with an explicit queue: deep trees must not exhaust the stack.
            Queue<KeyValuePair<Node, WorkspaceTreeNode>> pending =
                new Queue<KeyValuePair<Node, WorkspaceTreeNode>>();
            pending.Enqueue(new KeyValuePair<Node, WorkspaceTreeNode>(root, wkRoot));

            while (pending.Count > 0)
            {
                KeyValuePair<Node, WorkspaceTreeNode> current = pending.Dequeue();

                List<Node> children = current.Key.GetControlledChildren();

                if (children == null || children.Count == 0)
                    continue;

                current.Value.InitChildrenWithKnownSize(children.Count);

                foreach (Node child in children)
                {
                    Node.Controlled controlled = child.ControlledInfo;

                    // The controlled info may be cleared by another thread after the children
                    // were listed; such a node is private now.
                    if (controlled == null)
                        continue;

                    WorkspaceTreeNode wkChild = BuildWorkspaceTreeNode(child, controlled);
                    WorkspaceTreeNode.Raw.AddChild(current.Value, wkChild);

                    pending.Enqueue(new KeyValuePair<Node, WorkspaceTreeNode>(child, wkChild));
                }
            }

            return wkRoot;
        }

        static WorkspaceTreeNode BuildWorkspaceTreeNode(Node node)
        {
            return BuildWorkspaceTreeNode(node, node.ControlledInfo);
        }

        static WorkspaceTreeNode BuildWorkspaceTreeNode(Node node, Node.Controlled controlled)
        {
            if (controlled.Xlink != null)
            {
                return new XlinkWorkspaceTreeNode(
                    controlled.RepSpec,
                    controlled.RevInfo,
                    controlled.LocalInfo,
                    node.Name,
                    controlled.FsProtection,
                    controlled.Xlink,
                    WorkspaceTreeNode.NO_FILE_INDEX);
            }

            return new WorkspaceTreeNode(
                controlled.RepSpec,
                controlled.RevInfo,
                controlled.LocalInfo,
                node.Name,
                controlled.FsProtection,
                WorkspaceTreeNode.NO_FILE_INDEX);
        }
    }
}
