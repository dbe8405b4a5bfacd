/*
 * Removes from a checkin tree the changes whose data is the same as what is already stored. Unless
 * the lock is kept, it then resets the workspace metadata of those items and reapplies read-only
 * attributes. SameDataFilter returns the filtered tree and fills a SameDataInfo with the affected
 * mounts, original revisions and paths. CleanSameDataOnWorkspace uses that info to update each
 * mount inside one workspace transaction, and RestoreReadonly uses the same info afterwards.
 */
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Common.Checkin.Partial;
using Codice.CM.Common.Checkin.Partial.SameData;
using Codice.CM.Common.Mount;
using Codice.Client.Commands;
using Codice.Client.Commands.Tree;
using Codice.Client.Commands.Xlinks;
using Codice.Client.BaseCommands;
using Codice.Client.Common;
using Codice.Client.Common.Threading;
using Codice.Client.GameUI.Checkin.SameData;
using Codice.CM.WorkspaceServer;
using Codice.CM.WorkspaceServer.Tree.GameUI.Checkin;
using Codice.LogWrapper;

namespace Codice.Client.GameUI.Checkin
{
    public class SameDataCleaner
    {
        public SameDataCleaner(WorkspaceInfo wkInfo)
        {
            mWkInfo = wkInfo;
        }

        public TreeChangedNode CleanSameData(
            TreeChangedNode changedTreeToCi,
            WorkspaceXlinkList wkXlinks,
            IReadonlySetter readonlySetter)
        {
            // Short overload that never keeps the lock, so the workspace is always cleaned when
            // same data is found.
            return CleanSameData(changedTreeToCi, wkXlinks, false, readonlySetter);
        }

        public TreeChangedNode CleanSameData(
            TreeChangedNode changedTreeToCi,
            WorkspaceXlinkList wkXlinks,
            bool bKeepLock,
            IReadonlySetter readonlySetter)
        {
            SameDataInfo info = new SameDataInfo();
            WorkspaceFileLocaInfoFinder workspaceFileInfoFinder = new WorkspaceFileLocaInfoFinder(
                mWkInfo);

            TreeChangedNode filteredWkChangedTree = SameDataFilter.FilterSameData<TreeChangedNode, WorkspaceXlink>(
                changedTreeToCi,
                wkXlinks.GetWorkspaceXlinkByMountIdCopy(),
                info,
                workspaceFileInfoFinder);

            if (!info.HasSameData)
                return filteredWkChangedTree;

            // When the lock is kept, the workspace and file attributes are left as they are; only
            // the filtered tree is returned.
            if (bKeepLock)
                return filteredWkChangedTree;

            CleanSameDataOnWorkspace(info);

            RestoreReadonly(info, readonlySetter);

            return filteredWkChangedTree;
        }

        void CleanSameDataOnWorkspace(SameDataInfo info)
        {
            TransactionManager.Get().CreateWorkspaceTransaction(
                mWkInfo, LockingOperationType.Checkin);

            try
            {
                // This updater is built from the same-data info instead of a checkin changes
                // finder, and it is not set to keep locks.
                ResultUpdater wkUpdater = new ResultUpdater(
                    mWkInfo, info, false);

                List<MountSameDataInfo> mountsWithSameData =
                    info.GetMountsWithSameData();

                // Mounts are processed in the reverse of the path sorter's order.
                mountsWithSameData.Sort(
                    new MountSameDataInfoReversePathComparer(
                        PathHelper.GetPathSorter()));

                IWorkspaceTreeHandler handler = CmConnection.Get().GetWorkspaceTreeHandler();

                foreach (MountSameDataInfo mountInfo in mountsWithSameData)
                {
                    MountPointWithPath mount = handler.GetMountPointFromCmPath(
                        mWkInfo, mountInfo.MountCmPath);

                    // The mount at the recorded path must still have the recorded id; otherwise
                    // the exception reaches the catch, which rolls back every mount already
                    // updated.
                    if (mount == null || !mount.Id.Equals(mountInfo.MountId))
                        throw new System.NotSupportedException(string.Format(
                            "The mount point for {0} is out of date", mountInfo.MountCmPath));

                    BranchInfo brInfo = handler.TryGetWorkingBranch(mWkInfo, mount);

                    // Each mount is updated with its original revisions, so the items with
                    // unchanged data go back to what they were before.
                    wkUpdater.UpdateCheckinResult(
                        mount, brInfo, mountInfo.OriginalRevisions, false);
                }

                TransactionManager.Get().CommitWorkspaceTransaction(mWkInfo);
            }
            catch
            {
                TransactionManager.Get().RollbackWorkspaceTransaction(mWkInfo);
                throw;
            }
        }

        void RestoreReadonly(SameDataInfo info, IReadonlySetter readonlySetter)
        {
                // Nothing is reapplied without a setter or when the whole workspace is writable.
                if (readonlySetter == null || readonlySetter.IsAllWorkspaceWritable())
                    return;

                IList<string> cmPaths = info.GetFilteredCmPaths();

                foreach (string cmPath in cmPaths)
                    TrySetReadonlyAttributes(cmPath, readonlySetter);
        }

        /// <summary>
        /// Each path is converted to a disk path and handled on its own; a failure is logged with
        /// its stack trace and not thrown, so the other paths are still processed.
        /// </summary>
        void TrySetReadonlyAttributes(string cmPath, IReadonlySetter readonlySetter)
        {
            try
            {
                string fsPath = WorkspacePath.GetWorkspacePathFromCmPath(
                    mWkInfo.ClientPath, cmPath, Path.DirectorySeparatorChar);

                readonlySetter.SetReadOnlyAttributes(fsPath);
            }
            catch (System.Exception ex)
            {
                ILog log = LogManager.GetLogger("Checkin");
                log.ErrorFormat(
                    "Error setting the read only protection to {0}. Error: {1}",
                    cmPath, ex.Message);
                log.DebugFormat("StackTrace: {0}", ex.StackTrace);
            }
        }

        WorkspaceInfo mWkInfo;
    }
}
