/*
 * Builds an in-memory Node tree that mirrors the TreeNode tree of a TreeContent. The root Node has
 * id 0, and Assign fills it in and then recurses into each child. Attributes come from each
 * TreeNode: symlinks become ReparsePoint, directories and xlinks become Directory, and everything
 * else becomes Archive. Each child receives a repository spec from GetChildRepSpec, so nodes below
 * an xlink carry the xlinked repository rather than the parent's. An unresolved xlink below the
 * root becomes a childless directory backed by a shared dummy revision, and an error is raised
 * through the notifier when one is given.
 */
using System;
using System.IO;

using Codice.Client.Commands;
using Codice.Client.Commands.Xlinks;
using Codice.CM.Common;
using Codice.CM.Common.Tree;

namespace VcsTray.Vfs.Writable.Tree
{
    internal static class CreateWorkspaceContentFromTreeContent
    {
        /// <summary>
        /// The root is always assigned with bIsRoot true, so an unresolved xlink at the root skips
        /// the dummy path and is initialized from its own revision info like any other directory.
        /// </summary>
        internal static Node Create(
            DateTime now,
            TreeContent treeContent,
            IShowNotification showNotification)
        {
            Node rootNode = new Node(0);

            RepositorySpec rootRepSpec = treeContent.GetRootRepSpec();
            Assign(
                rootRepSpec,
                now,
                rootNode,
                treeContent.Tree,
                true,
                showNotification);

            return rootNode;
        }

        /// <summary>
        /// Recursion depth equals the depth of the selector tree. The unresolved-xlink check runs
        /// before anything else and returns without visiting children, so nothing under such an
        /// xlink is materialized.
        /// </summary>
        internal static void Assign(
            RepositorySpec repSpec,
            DateTime now,
            Node node,
            TreeNode selectorNode,
            bool bIsRoot,
            IShowNotification showNotification)
        {
            ClientXlink selectorXlink = XlinkTreeNode.GetXlink(selectorNode)
                as ClientXlink;

            if (selectorXlink != null && selectorXlink.IsUnresolved && !bIsRoot)
            {
                AssignUnresolvedXlink(now, node, selectorNode, selectorXlink);
                ShowUnresolvedXlinkError(showNotification, selectorXlink);
                return;
            }

            // The Directory assignment below overrides this result, so a node that is both a
            // symlink and a directory, or any xlink, ends up as Directory rather than
            // ReparsePoint.
            FileAttributes nodeAttributes =
                selectorNode.IsSymlink()
                    ? FileAttributes.ReparsePoint
                    : FileAttributes.Archive;

            if (selectorNode.IsDirectory() || selectorXlink != null)
                nodeAttributes = FileAttributes.Directory;

            node.InitControlled(
                now, nodeAttributes, selectorNode.RevInfo.Size, repSpec,
                selectorNode.RevInfo,
                selectorXlink, selectorNode.ItemFSProtection);

            if (!selectorNode.HasChildren)
                return;

            // Each child Node is created under its parent by name before being filled in, so the
            // parent already links it when the recursive Assign runs.
            foreach (TreeNode child in selectorNode.Children)
            {
                Node childNode = node.CreateChild(child.Name.AsSpan());

                RepositorySpec childRepSpec = GetChildRepSpec(child, repSpec);
                Assign(childRepSpec, now, childNode, child, false, showNotification);
            }
        }

        /// <summary>
        /// A null notifier makes this a silent no-op. The message is formatted from the xlink's
        /// name, changeset guid, repository name and server, in that order.
        /// </summary>
        internal static void ShowUnresolvedXlinkError(
            IShowNotification showNotification,
            ClientXlink xlink)
        {
            if (showNotification == null)
                return;

            Localization myLocalization = Localization.Get();

            string title = myLocalization.GetString(
                Localization.Name.UnresolvedXlinkNotificationTitle);

            string message = myLocalization.GetString(
                Localization.Name.UnresolvedXlinkNotificationMessage,
                xlink.Name, xlink.ChangesetGuid, xlink.RepSpec.Name, xlink.RepSpec.Server);

            showNotification.ShowError(title, message);
        }

        /// <summary>
        /// Every unresolved xlink shares the single DummyRevInfo instance and its size, and takes
        /// the xlink's own RepSpec instead of the parent's.
        /// </summary>
        static void AssignUnresolvedXlink(
            DateTime now,
            Node node,
            TreeNode selectorNode,
            ClientXlink selectorXlink)
        {
            node.InitControlled(
                now, FileAttributes.Directory, DummyRevInfo.Size, selectorXlink.RepSpec,
                DummyRevInfo,
                selectorXlink, selectorNode.ItemFSProtection);
        }

        /// <summary>
        /// Non-xlink children inherit the parent spec unchanged. An xlink with neither flag set
        /// uses its own spec as is. Otherwise each part is chosen separately: with
        /// RelativeRepository true and RelativeServer false, the result pairs the parent's
        /// repository name with the xlink's server.
        /// </summary>
        static RepositorySpec GetChildRepSpec(TreeNode child, RepositorySpec parentRepSpec)
        {
            if (!XlinkTreeNode.IsXlinkNode(child))
                return parentRepSpec;

            Xlink currentXlink = XlinkTreeNode.GetXlink(child);

            if (!currentXlink.RelativeServer && !currentXlink.RelativeRepository)
                return currentXlink.RepSpec;

            return RepositorySpec.BuildFromNameAndResolvedServer(
                currentXlink.RelativeRepository ?
                    parentRepSpec.Name : currentXlink.RepSpec.Name,
                currentXlink.RelativeServer ?
                    parentRepSpec.Server : currentXlink.RepSpec.Server);
        }

        /// <summary>
        /// Runs once when the type is first used, so the dummy's owner and UtcTimeStamp are fixed
        /// at that moment for all later unresolved xlinks. Id and Changeset are 0, while ParentId
        /// and BranchId are -1.
        /// </summary>
        static CreateWorkspaceContentFromTreeContent()
        {
            RevisionInfo dummyRevInfo = new RevisionInfo();
            dummyRevInfo.Id = 0;
            dummyRevInfo.ParentId = -1;
            dummyRevInfo.BranchId = -1;
            dummyRevInfo.Owner = Codice.Client.Common.UserInfo.Get().GetCurrentSEID();
            dummyRevInfo.Changeset = 0;
            dummyRevInfo.UtcTimeStamp = DateTime.UtcNow;

            DummyRevInfo = dummyRevInfo;
        }

        static readonly RevisionInfo DummyRevInfo;
    }
}
