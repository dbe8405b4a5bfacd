/*
 * Splits a tree of changed workspace nodes into one tree per mount by following xlinks. Build
 * wraps the root tree with its mount and walks it in place. Each xlinked node is swapped for a
 * fresh node built from the workspace xlink. When that xlink is known and the original node had
 * children, the original node is detached, made the root of a child ChangesByMount and walked
 * under it. The passed tree is changed by the call, and the result reaches the split trees through
 * Children.
 */
using System.Collections.Generic;

using Codice.CM.Common.Mount;
using Codice.Client.Commands.Tree;
using Codice.Client.Commands.Xlinks;

namespace Codice.Client.BaseCommands.Merge.IncomingChanges
{
    public class ChangesByMount
    {
        public readonly MountPointWithPath Mount;
        /// <summary>
        /// Mounts reached through xlinks inside this mount's tree; deeper mounts hang from these in
        /// turn.
        /// </summary>
        public readonly List<ChangesByMount> Children = new List<ChangesByMount>();
        public readonly TreeChangedNode ChangedTree;

        private ChangesByMount(MountPointWithPath mount, TreeChangedNode changedTree)
        {
            ChangedTree = changedTree;
            Mount = mount;
        }

        public static ChangesByMount Build(
            MountPointWithPath mount, TreeChangedNode tree, WorkspaceXlinkList xlinks)
        {
            ChangesByMount changesByMount = new ChangesByMount(mount, tree);

            if (tree == null || !tree.HasChildren)
                return changesByMount;

            WalkChildren(tree, changesByMount, xlinks);

            return changesByMount;
        }

        static void WalkChildren(
            TreeChangedNode parent, ChangesByMount parentMount, WorkspaceXlinkList xlinks)
        {
            for (int i = parent.ChildrenCount - 1; i >= 0; --i)
            {
                TreeChangedNode child = parent.GetChildAt(i);

                // Each checked-out node with a protection other than -1 gets new checkin data
                // carrying that protection, whether or not it is xlinked.
                if (child.CheckedOut && child.ItemFSProtection != -1)
                {
                    child.CheckinData = new Codice.CM.Common.Tree.CheckinItemData();
                    child.CheckinData.ItemFSProtection = child.ItemFSProtection;
                }

                // Plain leaves need nothing more, and plain directories are walked under the same
                // mount.
                if (!child.Xlinked && !child.HasChildren)
                    continue;

                if (!child.Xlinked)
                {
                    WalkChildren(child, parentMount, xlinks);
                    continue;
                }

                parent.RemoveChild(child);

                // A deleted xlink gets no workspace xlink; otherwise it is looked up by the mount
                // id built from the xlink GUID under the parent mount's id.
                WorkspaceXlink wkXlink = child.Deleted ?
                    null : xlinks.GetById(MountPointId.BuildForXlink(child.Xlink.GUID, parentMount.Mount.Id));

                TreeChangedNode changedXlinkNode = BuildChangedXlinkNode(child, wkXlink);
                parent.AddChild(changedXlinkNode);

                // The detached node heads a child mount only when it has changes below it and the
                // workspace xlink is known; otherwise its subtree leaves the parent's tree along
                // with it.
                if (!child.HasChildren || wkXlink == null)
                    continue;

                // Clears the name, xlink and protection because the node now heads the child
                // mount's tree instead of sitting in the parent's.
                child.Name = string.Empty;
                child.Xlink = null;
                child.ItemFSProtection = -1;

                ChangesByMount childMount = new ChangesByMount(
                    new MountPointWithPath(wkXlink.MountId, wkXlink.RepSpec, wkXlink.Path), child);

                parentMount.Children.Add(childMount);

                WalkChildren(child, childMount, xlinks);
            }
        }

        static TreeChangedNode BuildChangedXlinkNode(TreeChangedNode node, Codice.Client.Commands.Xlinks.ClientXlink wkXlink)
        {
            // Falls back to the node's own client xlink when no workspace xlink was found, as for
            // deleted xlinks.
            TreeChangedNode changedXlinkNode =
                new TreeChangedNode(wkXlink == null ? node.ClientXLink : wkXlink);

            changedXlinkNode.Name = node.Name;
            changedXlinkNode.Status = node.Status;
            changedXlinkNode.CheckedOut = node.CheckedOut;
            changedXlinkNode.ItemFSProtection = node.ItemFSProtection;

            return changedXlinkNode;
        }
    }
}
