/*
 * Builds the sorted list of children shown for one directory in a diff tree. Children come from a
 * server revision. When the directory is checked out, they come from revInfo.ParentId instead of
 * Id and are then patched with the workspace changes tree: deleted and moved-away items are
 * removed, moved items are put back, new items are built, and revision ids and file-system
 * protections are refreshed from the workspace. Server xlinks can optionally be converted to
 * client xlinks, and a failed conversion keeps the server xlink. The only state is the two
 * handlers given to the constructor or picked by Build.
 */
using System.Collections.Generic;
using System.IO;

using Codice.Client.Commands;
using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Interfaces;
using Codice.Client.Common;
using Codice.Client.Common.Xlinks;
using Codice.Client.Commands.Tree;
using Codice.Client.Commands.WkTree;
using Codice.Utils;

namespace Codice.Client.BaseCommands.Differences
{
    public class DiffDirectoryDataProvider
    {
        /// <summary>
        /// Uses the workspace tree handler from the current connection and an item handler for the
        /// given server.
        /// </summary>
        internal static DiffDirectoryDataProvider Build(string server)
        {
            IWorkspaceTreeHandler wkTreeHandler = CmConnection.Get().GetWorkspaceTreeHandler();
            IItemHandler itemHandler = CmConnection.Get().GetItemHandler(server);
            return new DiffDirectoryDataProvider(wkTreeHandler, itemHandler);
        }

        public DiffDirectoryDataProvider(IWorkspaceTreeHandler wkTreeHandler, IItemHandler itemHandler)
        {
            mWkTreeHandler = wkTreeHandler;
            mItemHandler = itemHandler;
        }

        /// <summary>
        /// Returns children ordered by ChildItemItemIdComparer, and a null member yields an empty
        /// array. Xlink conversion runs only when it is requested and member is non-null, and it
        /// happens before sorting.
        /// </summary>
        public ChildItem[] GetChildren(
            WorkspaceInfo currentWkInfo,
            DiffMember member,
            bool bConvertToClientXlinks)
        {
            List<ChildItem> children = DoGetChildren(currentWkInfo, member);

            if (bConvertToClientXlinks && member != null)
                ConvertToClientXlinks(member.repInfo, children);

            if (children != null || children.Count > 1)
                children.Sort(new ChildItemItemIdComparer());

            return children.ToArray();
        }

        /// <summary>
        /// Replaces, in place, the Xlink of each child that is an xlink. Non-xlink children are
        /// left untouched.
        /// </summary>
        void ConvertToClientXlinks(RepositoryInfo repInfo, List<ChildItem> children)
        {
            if (children == null)
                return;

            foreach (ChildItem childItem in children)
            {
                if (!ChildXlink.IsChildXlinkInfo(childItem))
                    continue;

                ChildXlink childXlink = (ChildXlink)childItem;

                childXlink.Xlink = TryConvertToClientXlink(repInfo, childXlink.Xlink);
            }
        }

        Xlink TryConvertToClientXlink(RepositoryInfo repInfo, Xlink xlink)
        {
            try
            {
                return XlinkResolver.Get().ConvertXlinkToClientXlink(xlink, repInfo);
            }
            catch
            {
                // Since this is for the UI, do not make its failure fatal.
                // If a client xlink cannot be resolved (eg. it points to a non existing
                // repo or server), then just leave the server xlink as it is.
                return xlink;
            }
        }

        /// <summary>
        /// A null member or revision gives an empty list. Otherwise the server children are read,
        /// and local changes are merged on top only for a checked-out revision.
        /// </summary>
        List<ChildItem> DoGetChildren(
            WorkspaceInfo currentWkInfo,
            DiffMember member)
        {
            if (member == null || member.revInfo == null)
                return new List<ChildItem>();

            List<ChildItem> result = GetServerChildren(
                member.repInfo, member.revInfo.CheckedOut
                ? member.revInfo.ParentId : member.revInfo.Id);

            if (!member.revInfo.CheckedOut)
                return result;

            AddLocalChanges(currentWkInfo, result, member.path);

            return result;
        }

        /// <summary>
        /// Order matters. Directory revision ids are cleared, then deleted and moved-away children
        /// are removed while their sources are collected, and only then are the other changes
        /// applied. This lets a move inside the same directory reuse the child it removed. If the
        /// path has no changes node, or the node has no children, the server list is left as it is.
        /// </summary>
        void AddLocalChanges(
            WorkspaceInfo currentWkInfo, List<ChildItem> children, string path)
        {
            TreeChangedNode dirChanges = GetDirectoryChanges(currentWkInfo, path);

            if (dirChanges == null || !dirChanges.HasChildren)
                return;

            UpdateDirectoryRevisionId(children);

            Dictionary<object, ChildItem> movedSources = new Dictionary<object, ChildItem>();

            RemoveUnusedChildren(children, dirChanges, movedSources);

            ProccessChangedChildren(
                currentWkInfo, path, children, dirChanges, movedSources);
        }

        /// <summary>
        /// If local changes are added to the children the directory does not make sense anymore.
        /// We could cache this result to be used by other commands like comparing against child,
        /// but we use it only to show the tree and comparison against the directory makes no sense
        /// so it's better to cleanup the id to avoid errors later.
        /// </summary>
        void UpdateDirectoryRevisionId(List<ChildItem> children)
        {
            foreach (ChildItem child in children)
            {
                child.DirectoryRevisionId = -1;
            }
        }

        /// <summary>
        /// For each change marked Deleted or MovedSrc, the matching child is removed. For MovedSrc
        /// the removed child is also stored in movedSources under its item id, so a MovedDst in
        /// this directory can put it back. A change marked both Deleted and MovedSrc is removed and
        /// not recorded.
        /// </summary>
        void RemoveUnusedChildren(
            List<ChildItem> children,
            TreeChangedNode dirChanges,
            Dictionary<object,ChildItem> movedSources)
        {
            foreach (TreeChangedNode changedChild in dirChanges.Children)
            {
                if (!changedChild.Deleted && !changedChild.MovedSrc)
                    continue;

                ChildItem movedSource = RemoveChild(children, changedChild.ItemId);

                if (changedChild.Deleted)
                    continue;

                CmAssert.AssertIsNotNull(movedSource);

                movedSources[changedChild.ItemId] = movedSource;
            }
        }

        /// <summary>
        /// Scans from the end and removes only the first match found that way, which is the last
        /// matching child. Returns that child, or null when nothing matches.
        /// </summary>
        ChildItem RemoveChild(List<ChildItem> children, object itemId)
        {
            for (int i = children.Count - 1; i >= 0; i--)
            {
                ChildItem child = children[i];

                if (!IsItemChild(itemId, child))
                    continue;

                children.RemoveAt(i);

                return child;
            }

            return null;
        }

        /// <summary>
        /// Xlink children are matched on their xlink GUID and other children on FileItemId.
        /// object.Equals is used, so a boxed id matches only a value of the same type.
        /// </summary>
        bool IsItemChild(object itemId, ChildItem child)
        {
            if (ChildXlink.IsChildXlinkInfo(child))
            {
                Xlink childXlink = ChildXlink.GetXlink(child);
                return itemId.Equals(childXlink.GUID);
            }

            return itemId.Equals(child.FileItemId);
        }

        /// <summary>
        /// Handles every change that RemoveUnusedChildren skipped. For each one it finds or creates
        /// the child, then updates its protection and its revision or xlink.
        /// </summary>
        void ProccessChangedChildren(
            WorkspaceInfo currentWkInfo,
            string dirPath,
            List<ChildItem> children,
            TreeChangedNode dirChanges,
            Dictionary<object, ChildItem> movedSources)
        {
            foreach (TreeChangedNode chg in dirChanges.Children)
            {
                if (chg.Deleted || chg.MovedSrc)
                    continue;

                ChildItem child = GetChildForChange(chg, children, movedSources);

                UpdateChildInfo(currentWkInfo, dirPath, chg, child);
            }
        }

        /// <summary>
        /// Lookup runs in three steps. First, a MovedDst whose source was removed from this
        /// directory gets that same child back, and the entry is consumed so the child is re-added
        /// once. Second, an existing child with the item id is reused. Third, a new child is built
        /// and appended, which is expected only for copied, added or moved-in items.
        /// </summary>
        ChildItem GetChildForChange(
            TreeChangedNode chg,
            List<ChildItem> children,
            Dictionary<object, ChildItem> movedSources)
        {
            ChildItem child;

            if (chg.MovedDst && movedSources.TryGetValue(chg.ItemId, out child))
            {
                movedSources.Remove(chg.ItemId);
                children.Add(child);
                return child;
            }

            child = GetChildForItem(children, chg.ItemId);

            if (child == null)
            {
                CmAssert.AssertTrue(chg.Copied || chg.Added || chg.MovedDst);
                child = BuildChildForChange(chg);

                children.Add(child);
                return child;
            }

            return child;
        }

        /// <summary>
        /// Linear search that returns the first matching child, or null.
        /// </summary>
        ChildItem GetChildForItem(List<ChildItem> children, object itemId)
        {
            foreach (ChildItem child in children)
            {
                if (IsItemChild(itemId, child))
                    return child;
            }

            return null;
        }

        /// <summary>
        /// An xlinked change becomes a ChildXlink with the change's xlink and -1 for both numeric
        /// arguments. Any other change becomes a ChildItem named after the change, carrying its
        /// revision id and item id, with -1 for the remaining arguments, and IsDirectory follows
        /// the revision type.
        /// </summary>
        ChildItem BuildChildForChange(TreeChangedNode chg)
        {
            if (chg.Xlinked)
            {
                return new ChildXlink(
                    chg.Xlink, -1, -1);
            }

            ChildItem result = new ChildItem(
                chg.Name, -1, chg.RevInfo.Id,
                chg.RevInfo.ItemId, -1);

            result.IsDirectory = chg.RevInfo.Type == EnumRevisionType.enDirectory;
            return result;
        }

        void UpdateChildInfo(
            WorkspaceInfo currentWkInfo,
            string dirPath,
            TreeChangedNode chg,
            ChildItem child)
        {
            // Local changes are ignored to count the diffs since if there's a code review
            // of a shelve only changed items appear on the shelve.
            // But the protection must be the protection found on disk, so, if it exists on the
            // changes tree, the value is updated.
            UpdateFSProtections(dirPath, chg, child);

            // The cast assumes that the child found or built for an xlinked change is a
            // ChildXlink.
            if (chg.Xlinked)
            {
                UpdateXlinkNode(
                    currentWkInfo, dirPath, chg, (ChildXlink)child);
                return;
            }

            UpdateItemNode(currentWkInfo, dirPath, chg, child);
        }

        void UpdateXlinkNode(
            WorkspaceInfo currentWkInfo,
            string dirPath,
            TreeChangedNode chg,
            ChildXlink childXlink)
        {
            // We don't care about revisions since the link has changed.
            childXlink.FileRevisionId = -1;

            // An added xlink takes its xlink from the change itself. Any other xlink is read from
            // the workspace tree node at dirPath/name, which is cast to XlinkWorkspaceTreeNode.
            if (chg.Added)
            {
                childXlink.Xlink = chg.Xlink;
                return;
            }

            XlinkWorkspaceTreeNode treeNode = (XlinkWorkspaceTreeNode)
                mWkTreeHandler.GetWorkspaceTree(
                    currentWkInfo, Path.Combine(dirPath, chg.Name));

            childXlink.Xlink = treeNode.Xlink;
        }

        /// <summary>
        /// Picks the file revision id shown for an item: -1 for added or checked-out items, the
        /// change's revision id for copied items, and otherwise the revision the workspace tree
        /// reports at dirPath/name.
        /// </summary>
        void UpdateItemNode(
            WorkspaceInfo currentWkInfo,
            string dirPath,
            TreeChangedNode chg,
            ChildItem child)
        {
            if (chg.Added || chg.CheckedOut)
            {
                child.FileRevisionId = -1;
                return;
            }

            if (chg.Copied)
            {
                child.FileRevisionId = chg.RevInfo.Id;
                return;
            }

            WorkspaceTreeNode itemTreeNode = mWkTreeHandler.GetWorkspaceTree(
                currentWkInfo, Path.Combine(dirPath, chg.Name));

            child.FileRevisionId = itemTreeNode.RevInfo.Id;
        }

        /// <summary>
        /// Only checked-out changes alter protection. A protection from the changes tree is taken
        /// unless it is -1. On non-Windows platforms, the value read from disk then overrides it,
        /// provided the path exists and the read does not return -1. Xlinks are checked as
        /// directories.
        /// </summary>
        void UpdateFSProtections(
            string dirPath,
            TreeChangedNode chg,
            ChildItem child)
        {
            if (!chg.CheckedOut)
                return;

            if (chg.ItemFSProtection != -1)
            {
                child.ItemFSProtection = chg.ItemFSProtection;
            }

            if (PlatformIdentifier.IsWindows())
                return;

            bool bIsDir = chg.Xlinked || chg.IsDirectory();
            string childPath = Path.Combine(dirPath, chg.Name);

            if (!ExistsOnDisk(childPath, bIsDir))
                return;

            int itemFSProtection = BaseServices.GetItemFSProtection(childPath, bIsDir);

            if (itemFSProtection == -1)
                return;

            child.ItemFSProtection = itemFSProtection;
        }

        static bool ExistsOnDisk(string path, bool bIsDir)
        {
            return bIsDir ? BaseServices.DirectoryExists(path) : BaseServices.FileExists(path);
        }

        /// <summary>
        /// Returns null when there is no workspace or no changes tree. Otherwise the workspace path
        /// is turned into a repository path relative to wkInfo.ClientPath before the tree is
        /// walked.
        /// </summary>
        TreeChangedNode GetDirectoryChanges(WorkspaceInfo wkInfo, string path)
        {
            if (wkInfo == null)
                return null;

            TreeChangedNode changesRoot = mWkTreeHandler.GetChangesTree(wkInfo);

            if (changesRoot == null)
                return null;

            return (TreeChangedNode)TreeWalker.GetNodeForPath(
                WorkspacePath.CmPathFromWorkspacePath(path, wkInfo.ClientPath),
                changesRoot);
        }

        /// <summary>
        /// A null server result becomes an empty list, because callers add to and remove from the
        /// returned list.
        /// </summary>
        List<ChildItem> GetServerChildren(RepositoryInfo repInfo, long revId)
        {
            ChildItem[] serverChildren = mItemHandler.GetRevisionChildren(
                repInfo.Id, revId);

            return serverChildren == null ?
                new List<ChildItem>() : new List<ChildItem>(serverChildren);
        }

        IWorkspaceTreeHandler mWkTreeHandler;
        IItemHandler mItemHandler;
    }
}
