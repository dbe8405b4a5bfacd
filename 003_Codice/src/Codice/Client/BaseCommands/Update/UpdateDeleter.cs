/*
 * Removes workspace items that the update left stale. A breadth-first walk from a given node
 * collects every node that is neither visited nor cloaked into three lists: metadata paths,
 * directories present on disk, and files present on disk and unchanged locally. The metadata
 * entries are removed through the tree handler, then files are deleted, then directories. Each
 * item's success or failure goes to the message manager and the update report. Files changed on
 * disk are kept and reported as modified.
 */
using System.Collections.Generic;
using System.IO;

using Codice.Client.Commands.WkTree;
using Codice.Client.Common;
using Codice.CM.Common;

namespace Codice.Client.BaseCommands.Update
{
    class UpdateDeleter
    {
        /// <summary>
        /// Pairs a disk path with its revision so that deletion notices can carry the revision
        /// info.
        /// </summary>
        internal class DeletedItem
        {
            internal readonly string FullPath;
            internal readonly RevisionInfo RevInfo;

            internal DeletedItem(string fullPath, RevisionInfo revInfo)
            {
                FullPath = fullPath;
                RevInfo = revInfo;
            }
        }

        internal UpdateDeleter(
            UpdateCommonData updateData,
            ICloakedFilter cloakedFilter)
        {
            mUpdateData = updateData;
            mCloakedFilter = cloakedFilter;
        }

        internal void DeleteWorkspaceRevisions(WorkspaceTreeNode node)
        {
            List<string> nodesToRemove = new List<string>();
            List<DeletedItem> dirsToRemove = new List<DeletedItem>();
            List<DeletedItem> filesToRemove = new List<DeletedItem>();

            int startTime = StatTimer.GetTime();
            // Collection makes no disk changes, so all three lists are complete before anything is
            // removed.
            DeleteWorkspaceRevisions(node, nodesToRemove,
                dirsToRemove, filesToRemove,
                mCloakedFilter,
                mUpdateData.MessageManager,
                mUpdateData.Report);
            mLog.DebugFormat("DeleteWorkspaceRevisions generated data on {0} ms. Found {1} paths",
                StatTimer.GetElapsedTime(startTime), nodesToRemove.Count);
            int startTime2 = StatTimer.GetTime();
            // Metadata entries go for every collected path, including files that stay on disk
            // because they changed locally.
            mUpdateData.TreeHandler.DeleteWorkspaceRevisions(
                mUpdateData.WkInfo,
                nodesToRemove);
            // Files go before directories so that directories emptied by this step can be removed
            // next.
            DeleteFiles(filesToRemove, mUpdateData);
            DeleteDirectories(dirsToRemove, mUpdateData);
            mLog.DebugFormat("deleted files and directories {0} ms",
                StatTimer.GetElapsedTime(startTime2));
            StatTimer.UpdateTimer(
                StatTimer.KnownTimers.timerDeleteWkRev, startTime);
            mLog.DebugFormat("DeleteWorkspaceRevisions on server {0} ms",
                StatTimer.GetElapsedTime(startTime2));
        }

        static void DeleteFiles(List<DeletedItem> files, UpdateCommonData updateData)
        {
            foreach (DeletedItem deletedItem in files)
            {
                // Each file has its own try block, so one failure is reported and the loop goes on
                // with the rest.
                try
                {
                    BaseServices.DeleteFile(deletedItem.FullPath);
                    updateData.MessageManager.NotifyDeletedItem(
                        deletedItem.FullPath,
                        deletedItem.RevInfo);
                    updateData.MessageManager.ReportUpdatedItem("D",
                        deletedItem.FullPath, updateData.Report);
                }
                catch (System.Exception ex)
                {
                    updateData.MessageManager.NotifyRawException(
                        ex, deletedItem.FullPath);

                    // The last argument marks the failed item as a file; DeleteDirectories passes
                    // false.
                    updateData.Report.AddErrorLine(
                        BuildUpdateReport.ExceptionError(ex,
                            deletedItem.FullPath, true));
                }
            }
        }

        static void DeleteDirectories(List<DeletedItem> directories, UpdateCommonData updateData)
        {
            foreach (DeletedItem deletedItem in directories)
            {
                try
                {
                    // A directory that still holds any entry, such as a private file or a kept
                    // modified file, is skipped silently and stays on disk.
                    string[] aux = Directory.GetFileSystemEntries(deletedItem.FullPath, "*");
                    if ((aux != null) && (aux.Length > 0))
                        continue;

                    Directory.Delete(deletedItem.FullPath);
                    updateData.MessageManager.NotifyDeletedItem(
                        deletedItem.FullPath,
                        deletedItem.RevInfo);
                    updateData.MessageManager.ReportUpdatedItem("D",
                        deletedItem.FullPath, updateData.Report);
                }
                catch (System.Exception ex)
                {
                    updateData.MessageManager.NotifyRawException(
                        ex, deletedItem.FullPath);

                    updateData.Report.AddErrorLine(
                        BuildUpdateReport.ExceptionError(ex,
                            deletedItem.FullPath, false));
                }
            }
        }

        void DeleteWorkspaceRevisions(
            WorkspaceTreeNode wkTree,
            List<string> nodesToRemove,
            List<DeletedItem> dirsToRemove,
            List<DeletedItem> filesToRemove,
            ICloakedFilter cloakedFilter,
            MessageManager messageManager,
            UpdateReport report)
        {
            // The start node is handled first, then its descendants level by level.
            DeleteWkNode(wkTree, nodesToRemove,
                dirsToRemove, filesToRemove, mUpdateData.WkInfo.IsDynamic, cloakedFilter, messageManager, report);

            if(!wkTree.HasChildren)
                return;

            Queue<WorkspaceTreeNode> pendingToCheck = new Queue<WorkspaceTreeNode>();
            pendingToCheck.Enqueue(wkTree);

            while (pendingToCheck.Count > 0)
            {
                WorkspaceTreeNode node = pendingToCheck.Dequeue();

                // Every child with children is queued whatever DeleteWkNode decided, so visited or
                // cloaked directories still have their contents checked.
                foreach (WorkspaceTreeNode child in node.Children)
                {
                    DeleteWkNode(child, nodesToRemove,
                        dirsToRemove, filesToRemove, mUpdateData.WkInfo.IsDynamic, cloakedFilter, messageManager, report);

                    if(!child.HasChildren)
                        continue;
                    
                    pendingToCheck.Enqueue(child);
                }
            }

            // The walk lists parents before children, and reversing puts the deepest first. The
            // directories /w, /w/a, /w/a/b become /w/a/b, /w/a, /w, so each directory can be empty
            // by its turn.
            nodesToRemove.Reverse();
            dirsToRemove.Reverse();
        }

        static void DeleteWkNode(
            WorkspaceTreeNode node,
            List<string> nodesToRemove,
            List<DeletedItem> dirsToRemove,
            List<DeletedItem> filesToRemove,
            bool bIsVfs,
            ICloakedFilter cloakedFilter,
            MessageManager messageManager,
            UpdateReport report)
        {
            string nodePath = null;

            try
            {
                // Visited nodes were touched by this update and are kept.
                if (node.bVisited)
                    return;

                nodePath = WorkspaceTreeNodePathResolver.GetNodeFullPath(node);

                // Cloaked paths are left alone, both in metadata and on disk.
                if (cloakedFilter != null &&
                    cloakedFilter.IsCloaked(nodePath))
                    return;

                nodesToRemove.Add(nodePath);

                // Directories are queued for deletion only when present on disk; files and
                // symlinks go on below.
                if (node.RevInfo.Type == EnumRevisionType.enDirectory)
                {
                    if (BaseServices.DirectoryExists(nodePath))
                        dirsToRemove.Add(new DeletedItem(nodePath, node.RevInfo));
                    return;
                }

                // Symlinks are checked as links on disk, and other items as regular files.
                bool bFileExists = node.RevInfo.Type == EnumRevisionType.enSymLink ?
                    BaseServices.Symlink.IsSymlinkOnDisk(nodePath) : BaseServices.FileExists(nodePath);

                if (!bFileExists)
                    return;

                // A file that differs from its recorded local info is kept and reported as
                // modified on disk.
                if (KeepFileOnDisk(
                    nodePath, node,
                    bIsVfs, messageManager, report))
                    return;

                filesToRemove.Add(new DeletedItem(nodePath, node.RevInfo));
            }
            catch (System.Exception ex)
            {
                // nodePath is still null here when the failure came before the path was resolved.
                messageManager.NotifyRawException(ex, nodePath);

                // Without revision info, the item is reported as a file.
                bool bIsFile = true;
                if (node != null && node.RevInfo != null)
                    bIsFile = node.RevInfo.Type != EnumRevisionType.enDirectory;

                report.AddErrorLine(
                    BuildUpdateReport.ExceptionError(
                        ex, nodePath, bIsFile));
            }
        }

        static bool KeepFileOnDisk(
            string path,
            WorkspaceTreeNode node,
            bool bIsVfs,
            MessageManager messageManager,
            UpdateReport report)
        {
            // Returns true only when ChangedFileChecker reports a change, after notifying it; an
            // unchanged file may be deleted.
            if (!ChangedFileChecker.IsChanged(node.LocalInfo, path, bIsVfs, true))
                return false;

            FileUpdater.NotifyModifiedOnDisk(
                path, messageManager, report);
            return true;
        }

        readonly UpdateCommonData mUpdateData;
        readonly ICloakedFilter mCloakedFilter;

        static readonly Codice.LogWrapper.ILog mLog =
            Codice.LogWrapper.LogManager.GetLogger("Update");
    }
}
