/*
 * Brings back, during merge application, an item whose deletion is being undone, rebuilding it in
 * the workspace from a revision on the server. UndoDelete sends xlink differences to RestoreXlink
 * and all others to DoRestoreTree. DoRestoreTree fetches the revision tree, and GetRestoredInfo
 * walks it into a RestoredInfo of revisions to copy, xlinks to add and directories to check out.
 * These are then applied in that order. For writable xlinks with a recorded conflict, RestoreXlink
 * switches the StoreMergedChanges current mount and merge link to the xlink, recurses into
 * DoRestoreTree, and restores the previous pair afterwards.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Tree;
using Codice.CM.Interfaces;

using Codice.Client.Commands;
using Codice.Client.Commands.Merge;
using Codice.Client.Commands.WkTree;
using Codice.Client.Commands.Xlinks;

using Codice.Client.Common;
using Codice.Client.Common.WkTree;
using Codice.Client.Common.Xlinks;

using Codice.LogWrapper;

namespace Codice.Client.BaseCommands.Merge.ApplyMergeOperations
{
    internal static class RestoreTree
    {
        /// <summary>
        /// An xlink difference is converted to a client xlink for the merge source repository and
        /// restored at wkPath with the difference's filesystem protection. Any other difference is
        /// restored from its RevInfo, root included, since bSkipRoot is false.
        /// </summary>
        internal static void UndoDelete(
            WorkspaceInfo wkInfo,
            string wkPath,
            Difference delete,
            MergeSource mergeSource,
            MountPointWithPath mount,
            StoreMergedChanges changesStorer,
            WritableXlinkConflictsFinder writableConflictsFinder,
            MergeWorkspaceOperations wkOps,
            IWorkspaceTreeHandler treeHandler,
            NotifyMergeProgress progressNotifier,
            ApplyMerge.INotifyMessage notifyMergeMessage,
            ApplyMerge.Timers timers,
            UpdateProgress updateProgress)
        {
            if (delete is DiffXlinkChanged)
            {
                RestoreXlink(wkInfo, wkPath,
                    XlinkResolver.Get().ConvertXlinkToClientXlink(
                        ((DiffXlinkChanged)delete).Xlink, mergeSource.repInfo),
                    ((DiffXlinkChanged)delete).ItemFSProtection,
                    changesStorer, writableConflictsFinder, wkOps, treeHandler,
                    progressNotifier, notifyMergeMessage, timers, updateProgress);
                mLog.InfoFormat("Restore xlink '{0}' ({1})",
                    delete.Path, delete.ItemId);
                return;
            }

            // DoRestoreTree reads Id, ItemId and Changeset from this revision, so it must be
            // present for non-xlink differences.
            CmAssert.AssertIsNotNull(delete.RevInfo);
            DoRestoreTree(
                wkInfo, mount, wkPath,
                mergeSource, delete.ItemFSProtection, delete.RevInfo, false,
                progressNotifier, wkOps, changesStorer, writableConflictsFinder,
                notifyMergeMessage, timers, treeHandler, updateProgress);
            mLog.InfoFormat("Restore tree '{0}' ({1})", delete.Path, delete.ItemId);
        }

        /// <summary>
        /// Adds the xlink entry itself first. Read-only xlinks stop there. A writable xlink
        /// continues only when writableConflictsFinder holds a conflict for it, and that conflict's
        /// merge source supplies the ancestor and source changesets of the nested PendingMergeLink.
        /// </summary>
        private static void RestoreXlink(
            WorkspaceInfo wkInfo, string wkPath,
            ClientXlink xlink, int fsProtection,
            StoreMergedChanges mergeChangesStorer,
            WritableXlinkConflictsFinder writableConflictsFinder,
            MergeWorkspaceOperations wkOps,
            IWorkspaceTreeHandler treeHandler,
            NotifyMergeProgress progressNotifier,
            ApplyMerge.INotifyMessage notifyMergeMsg,
            ApplyMerge.Timers timers,
            UpdateProgress updateProgress)
        {
            CopyOperationsApplier.ProcessAddedXlink(
                wkPath, xlink, fsProtection, wkOps, mergeChangesStorer);

            if (!xlink.Writable)
                return;

            ClientWritableXlinkConflict xlinkMergeResult;
            if (!writableConflictsFinder.TryGetWritableXlinkConflict(
                    xlink, out xlinkMergeResult))
                return;

            // SetCurrentMergeLink below replaces the storer's mount and merge link. The finally
            // block puts these saved values back, so changes stored after this call go to the
            // outer mount even if the nested restore throws.
            MountPointWithPath prevMount = mergeChangesStorer.CurrentMount;
            PendingMergeLink prevMerge = mergeChangesStorer.CurrentMerge;

            try
            {
                // The xlink mount id is built from the xlink GUID and the enclosing mount id. Its
                // path is wkPath converted to a CM path relative to the workspace root.
                MountPointWithPath xlinkMount = new MountPointWithPath(
                    MountPointId.BuildForXlink(xlink.GUID, prevMount.Id),
                    xlink.RepSpec, WorkspacePath.ClientToCM(wkPath, wkInfo.ClientPath));

                // Conflicts of xlinks nested inside this one are searched in this xlink's own
                // merge result, not in the outer finder.
                WritableXlinkConflictsFinder nestedWritableConflictsFinder =
                    new WritableXlinkConflictsFinder(
                        xlinkMergeResult.XlinkMergeResult);

                // The workspace node at wkPath is read after ProcessAddedXlink, and its RevInfo
                // names the revision whose tree is restored below.
                WorkspaceTreeNode wkNode = treeHandler.WkGetWorkspaceTreeNode(
                    wkInfo, wkPath);

                PendingMergeLink pendingMergeLink = new PendingMergeLink(
                    xlinkMergeResult.XlinkMergeSource.ancestorCsetId,
                    xlinkMergeResult.XlinkMergeSource.srcCsetId,
                    MergeTypeTranslator.GetMergeType(
                        xlinkMergeResult.XlinkMergeSource));

                mergeChangesStorer.SetCurrentMergeLink(xlinkMount, pendingMergeLink);

                // bSkipRoot is true because the tree's root sits at wkPath, where the xlink entry
                // was just added, so only its children are walked. The -1 protection goes to that
                // root, which is not restored.
                DoRestoreTree(
                    wkInfo, xlinkMount, wkPath,
                    xlinkMergeResult.XlinkMergeSource, -1, wkNode.RevInfo,
                    true, progressNotifier, wkOps, mergeChangesStorer,
                    nestedWritableConflictsFinder,
                    notifyMergeMsg, timers, treeHandler, updateProgress);
            }
            finally
            {
                mergeChangesStorer.SetCurrentMergeLink(prevMount, prevMerge);
            }
        }

        /// <summary>
        /// The three arrays are parallel: index i of paths, xlinks and fsProtections describes one
        /// xlink, as FillXlinkInfo appends them together. Each xlink is restored in order with the
        /// same storer and conflicts finder.
        /// </summary>
        private static void RestoreXlinks(
            WorkspaceInfo wkInfo,
            string[] paths, ClientXlink[] xlinks, int[] fsProtections,
            StoreMergedChanges changesStorer,
            WritableXlinkConflictsFinder writableConflictsFinder,
            MergeWorkspaceOperations wkOps,
            IWorkspaceTreeHandler treeHandler,
            NotifyMergeProgress progressNotifier,
            ApplyMerge.INotifyMessage notifyMergeMsg,
            ApplyMerge.Timers timers,
            UpdateProgress updateProgress)
        {
            for (int i = 0; i < xlinks.Length; i++)
            {
                ClientXlink xlink = xlinks[i];

                RestoreXlink(
                    wkInfo, paths[i], xlinks[i], fsProtections[i],
                    changesStorer,
                    writableConflictsFinder,
                    wkOps,
                    treeHandler,
                    progressNotifier,
                    notifyMergeMsg,
                    timers,
                    updateProgress);
            }
        }

        /// <summary>
        /// The root node's protection is overwritten with fsProtection before the walk. Without
        /// bSkipRoot, the root is therefore restored with the deleted item's protection rather than
        /// the one stored in the tree.
        /// </summary>
        private static void DoRestoreTree(
            WorkspaceInfo wkInfo,
            MountPointWithPath mount, string wkPath,
            MergeSource mergeSource,
            int fsProtection,
            RevisionInfo revInfo,
            bool bSkipRoot,
            NotifyMergeProgress progressNotifier,
            MergeWorkspaceOperations wkOps,
            StoreMergedChanges changesStorer,
            WritableXlinkConflictsFinder writableConflictsFinder,
            ApplyMerge.INotifyMessage notifyMergeMsg,
            ApplyMerge.Timers timers,
            IWorkspaceTreeHandler treeHandler,
            UpdateProgress updateProgress)
        {
            TreeNode tree = GetTreeFromRevision(mergeSource, wkPath, revInfo);
            tree.ItemFSProtection = fsProtection;

            RestoredInfo restoreInfo = GetRestoredInfo(
                wkInfo, mergeSource.repInfo, mount, wkPath, tree, bSkipRoot, treeHandler);

            // Each of the three steps runs only when its list is non-empty, so no copy, xlink or
            // checkout call is made with nothing to do.
            if (restoreInfo.RevsWkNodesToCopy.Count > 0)
                CopyOperationsApplier.ProcessCopies(
                    wkInfo, mount.RepSpec, restoreInfo.RevsWkNodesToCopy,
                    CopyOperationsApplier.MergeDownloadOptions.None,
                    MergeChangeType.Copied,
                    progressNotifier, wkOps, changesStorer, notifyMergeMsg,
                    timers, updateProgress, new List<ItemError>(),
                    out _);

            if (restoreInfo.XlinkPathsToCopy.Count > 0)
            {
                RestoreXlinks(wkInfo,
                    restoreInfo.XlinkPathsToCopy.ToArray(),
                    restoreInfo.XlinksToCopy.ToArray(),
                    restoreInfo.XlinksFsProtectionsToCopy.ToArray(),
                    changesStorer,
                    writableConflictsFinder,
                    wkOps,
                    treeHandler,
                    progressNotifier,
                    notifyMergeMsg,
                    timers,
                    updateProgress);

                // Every restored xlink path is reported to updateProgress as an added path, after
                // all of them have been restored.
                restoreInfo.XlinkPathsToCopy.ForEach(p => updateProgress.AddAddedPath(p, true));
            }

            // Checkouts run last, after the copies and xlinks above.
            if (restoreInfo.PathsToCheckout.Count > 0)
                wkOps.OpCheckout(
                    restoreInfo.PathsToCheckout.ToArray(),
                    OpCheckoutOptions.None);
        }

        /// <summary>
        /// Without bSkipRoot, the root is handled like any other node at wkPath. With it, each
        /// child is handled at wkPath combined with the child's name, and a root with no children
        /// gives an empty RestoredInfo. All calls share one loadedItems and one info, so the
        /// results add up.
        /// </summary>
        private static RestoredInfo GetRestoredInfo(
            WorkspaceInfo wkInfo,
            RepositoryInfo repInfo,
            MountPointWithPath mount,
            string wkPath,
            TreeNode tree,
            bool bSkipRoot,
            IWorkspaceTreeHandler treeHandler)
        {
            IDictionary loadedItems = GetLoadedItems(wkInfo, mount, tree, treeHandler);

            RestoredInfo info = new RestoredInfo();

            if (!bSkipRoot)
            {
                FillRestoreInfoFromTree(
                    repInfo, wkPath, tree, loadedItems, info);

                return info;
            }

            if (!tree.HasChildren)
                return info;

            foreach (TreeNode child in tree.Children)
            {
                string childPath = Path.Combine(wkPath, child.Name);

                FillRestoreInfoFromTree(
                    repInfo, childPath, child, loadedItems, info);
            }

            return info;
        }

        static IDictionary GetLoadedItems(
            WorkspaceInfo wkInfo,
            MountPointWithPath mount, TreeNode node,
            IWorkspaceTreeHandler treeHandler)
        {
            // Loaded items are fetched only for a directory root. For a file root, or a root
            // without RevInfo, the empty dictionary means neither already-loaded check can match.
            // The checks below look items up by item id and xlinks by GUID.
            if (node.RevInfo == null)
                return new Dictionary<object, object>();

            if (node.RevInfo.Type != EnumRevisionType.enDirectory)
                return new Dictionary<object, object>();

            return treeHandler.GetLoadedItems(wkInfo, mount);
        }

        static void FillRestoreInfoFromTree(
            RepositoryInfo repInfo,
            string path,
            TreeNode node,
            IDictionary loadedItems,
            RestoredInfo info)
        {
            // The walk does not descend into xlink nodes. An item or xlink already present in
            // loadedItems is not restored, nor is its subtree, and its parent directory is queued
            // for checkout instead. Every other item goes through FillRevInfo and then has its
            // children walked with Path.Combine paths.
            if (XlinkTreeNode.IsXlinkNode(node))
            {
                XlinkTreeNode xlinkNode = (XlinkTreeNode)node;

                if (IsXlinkAlreadyLoaded(path, xlinkNode, loadedItems))
                {
                    AddPathToCheckout(Path.GetDirectoryName(path), info);
                    return;
                }

                FillXlinkInfo(repInfo, path, xlinkNode, loadedItems, info);
                return;
            }

            if (IsItemAlreadyLoaded(path, node, loadedItems))
            {
                AddPathToCheckout(Path.GetDirectoryName(path), info);
                return;
            }

            FillRevInfo(repInfo.GetRepSpec(), path, node, loadedItems, info);

            if (!node.HasChildren)
                return;

            foreach (TreeNode child in node.Children)
            {
                FillRestoreInfoFromTree(
                    repInfo,
                    Path.Combine(path, child.Name),
                    child, loadedItems, info);
            }
        }

        static void FillXlinkInfo(
            RepositoryInfo repInfo,
            string path,
            XlinkTreeNode xlinkNode,
            IDictionary loadedItems, RestoredInfo info)
        {
            // The three xlink lists grow together, which keeps them aligned by index for
            // RestoreXlinks.
            info.XlinkPathsToCopy.Add(path);
            info.XlinksFsProtectionsToCopy.Add(xlinkNode.ItemFSProtection);

            info.XlinksToCopy.Add(
                XlinkResolver.Get().ConvertXlinkToClientXlink(
                    xlinkNode.Xlink,
                    repInfo));
        }

        static void FillRevInfo(
            RepositorySpec repSpec,
            string path,
            TreeNode node,
            IDictionary loadedItems,
            RestoredInfo info)
        {
            // A revision with a positive Id is copied as it is. Otherwise the copy uses a
            // RevisionInfoCloner result whose Id is replaced by its ParentId: for example, Id -3
            // with ParentId 57 is copied as revision 57. If that revision is a directory, its path
            // is also queued for checkout.
            if (node.RevInfo.Id > 0)
            {
                info.RevsWkNodesToCopy.Add(
                    WorkspaceNodeBuilder.CreateStandardNode(
                        repSpec, node.RevInfo, null, path, node.ItemFSProtection));
                return;
            }

            RevisionInfo revInfoToDownload = RevisionInfoCloner.CloneRevision(node.RevInfo);
            revInfoToDownload.Id = revInfoToDownload.ParentId;

            info.RevsWkNodesToCopy.Add(
                WorkspaceNodeBuilder.CreateStandardNode(
                    repSpec, revInfoToDownload, null, path, node.ItemFSProtection));

            if (revInfoToDownload.Type != EnumRevisionType.enDirectory)
                return;

            AddPathToCheckout(path, info);
        }

        static bool IsXlinkAlreadyLoaded(
            string path, XlinkTreeNode xlinkNode, IDictionary loadedItems)
        {
            // Only the presence of the GUID is checked, and the debug log line is the only other
            // effect.
            if (!loadedItems.Contains(xlinkNode.Xlink.GUID))
                return false;

            mLog.DebugFormat(
                "The xlink '{0}' ({1}) has not been restored " +
                "because it's already loaded on a different position",
                path, xlinkNode.Xlink.GUID);
            return true;
        }

        static bool IsItemAlreadyLoaded(
            string path, TreeNode node, IDictionary loadedItems)
        {
            // Presence of the item id alone decides the skip, whatever path the loaded item has.
            if (!loadedItems.Contains(node.RevInfo.ItemId))
                return false;

            mLog.DebugFormat(
                "The item '{0}' ({1}) has not been restored " +
                "because it's already loaded on a different position",
                path, node.RevInfo.ItemId);
            return true;
        }

        static void AddPathToCheckout(string path, RestoredInfo info)
        {
            // Keeps PathsToCheckout free of duplicates. For example, two already-loaded children
            // of "/src" queue "/src" once.
            if (info.PathsToCheckout.Contains(path))
                return;

            info.PathsToCheckout.Add(path);
        }

        /// <summary>
        /// For a positive Id, the tree is that item at the revision's changeset, fetched
        /// recursively with DontAllowPrune. For any other Id, it is the merge source's tree for a
        /// virtual revision of the item. A null tree in either case raises an Exception with the
        /// localized RevisionNotFound text.
        /// </summary>
        static TreeNode GetTreeFromRevision(MergeSource mergeSource, string wkPath, RevisionInfo revInfo)
        {
            IItemHandler itemHandler = CmConnection.Get().GetItemHandler(mergeSource.repInfo.Server);

            TreeNode tree = null;

            if (revInfo.Id > 0)
            {
                RevSpec revSpec = new RevSpec();
                revSpec.itemId = revInfo.ItemId;
                revSpec.changesetNumber = revInfo.Changeset;

                tree = RevisionTreeRetriever.GetRevisionTree(
                        revInfo.RepId, revSpec,
                        itemHandler, TreeOptions.Recursive | TreeOptions.DontAllowPrune);
            }
            else
            {
                tree = itemHandler.GetChangesetTreeForVirtualRevision(mergeSource, revInfo.ItemId);
            }

            if (tree == null)
                throw new Exception(BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.RevisionNotFound));

            return tree;
        }

        /// <summary>
        /// Holds the actions one DoRestoreTree call gathers. XlinkPathsToCopy, XlinksToCopy and
        /// XlinksFsProtectionsToCopy are parallel lists and must grow together.
        /// </summary>
        class RestoredInfo
        {
            internal List<WorkspaceTreeNode> RevsWkNodesToCopy = new List<WorkspaceTreeNode>();
            internal List<string> XlinkPathsToCopy = new List<string>();
            internal List<ClientXlink> XlinksToCopy = new List<ClientXlink>();
            internal List<int> XlinksFsProtectionsToCopy = new List<int>();
            internal List<string> PathsToCheckout = new List<string>();
        }

        static readonly ILog mLog = LogManager.GetLogger("Merge");
    }
}
