// ChangeSelector switches a dynamic workspace to another selector with
// MergeWorkspaceTree.MergeNewSelectorTree. The new tree is built from the selector's content, as a
// new workspace's is, and the local work of the current tree is carried over into it: private files
// and folders (the .plastic folder among them) and checked-out items, which stay as they are on
// disk.
using System;
using System.Collections.Generic;

using Codice.Client.Commands;
using Codice.CM.Common;
using Codice.CM.Common.Tree;

namespace VcsTray.Vfs.Writable.Tree
{
    internal static class MergeWorkspaceTree
    {
        internal static Node MergeNewSelectorTree(
            DateTime now,
            TreeContent selectorContent,
            Node currentTree,
            IShowNotification showNotification)
        {
            Node newTree = CreateWorkspaceContentFromTreeContent.Create(
                now, selectorContent, showNotification);

            if (currentTree != null)
                KeepLocalChanges(currentTree, newTree);

            return newTree;
        }

        /// <summary>
        /// Walks both trees together. Nodes of the current tree are reused as they are (not
        /// copied), so the diff that follows the merge sees them unchanged.
        /// </summary>
        static void KeepLocalChanges(Node currentDir, Node newDir)
        {
            List<Node> currentChildren = currentDir.GetChildrenCopy();
            if (currentChildren == null)
                return;

            foreach (Node currentChild in currentChildren)
            {
                Node newChild = newDir.GetChildByName(currentChild.Name.AsSpan());

                if (!currentChild.IsControlled())
                {
                    // A private item is kept unless the new selector loads an item with the same
                    // name there: the controlled one wins, as on an update.
                    if (newChild == null)
                        newDir.AddChild(currentChild, currentChild.Name.AsSpan());
                    continue;
                }

                Node.Controlled controlled = currentChild.ControlledInfo;
                if (controlled == null)
                    continue;

                if (controlled.IsCheckedOut && !currentChild.IsDirectory())
                {
                    KeepCheckedOutFile(currentChild, newDir, newChild);
                    continue;
                }

                if (currentChild.IsDirectory() && newChild != null && newChild.IsDirectory())
                    KeepLocalChanges(currentChild, newChild);
            }
        }

        /// <summary>
        /// A checked-out file keeps its local content: it replaces the loaded revision of the same
        /// item, or stands where it was when the new selector does not load that name. A different
        /// item loaded under the same name wins, and the checkout is left out.
        /// </summary>
        static void KeepCheckedOutFile(Node checkedOutFile, Node newDir, Node newChild)
        {
            if (newChild == null)
            {
                newDir.AddChild(checkedOutFile, checkedOutFile.Name.AsSpan());
                return;
            }

            Node.Controlled loaded = newChild.ControlledInfo;
            if (loaded == null || loaded.RevInfo == null ||
                loaded.RevInfo.ItemId != checkedOutFile.ControlledInfo.RevInfo.ItemId)
                return;

            newDir.DeleteChild(newChild);
            newDir.AddChild(checkedOutFile, checkedOutFile.Name.AsSpan());
        }
    }
}
