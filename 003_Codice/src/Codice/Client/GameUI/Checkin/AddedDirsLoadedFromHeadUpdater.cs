/*
 * Marks directories that were added but loaded from head in the checkin results, mount by mount.
 * Both entry points first collect the mounts that hold such directories, together with the
 * ancestor mounts needed to reach them. They then sort those mounts by cm path and reverse the
 * order. For each mount, its reused items go into a fresh ResultFinder, which is handed to a
 * shared ResultUpdater. The workspace-wide entry point runs inside a checkin workspace
 * transaction; the under-mount entry point uses the caller's updater and opens no transaction.
 */
using System.Collections.Generic;

using Codice.Client.Commands.Tree;
using Codice.Client.Common;
using Codice.CM.Common;
using Codice.CM.Common.Checkin.Partial;
using Codice.CM.Common.Mount;
using Codice.CM.WorkspaceServer;
using Codice.CM.WorkspaceServer.Tree.GameUI.Checkin;

namespace Codice.Client.GameUI.Checkin
{
    internal static class AddedDirsLoadedFromHeadUpdater
    {
        internal static void UpdateAddedDirsLoadedFromHeadOnWorkspace(
            WorkspaceInfo wkInfo,
            MountPointWithPath rootMount,
            AddedDirsLoadedFromHead reusedDirs,
            CheckinChangesFinder<TreeChangedNode> localChgFinder)
        {
            // Returns the root mount plus every needed mount and its ancestors, in descending path
            // order, or an empty list when no mount has reused directories.
            List<MountPointWithPath> wkUpdaters = GetInvolvedMountsFromLeafsToRoot(
                rootMount, reusedDirs, localChgFinder);

            // With nothing to update, this returns before any transaction is created, so nothing
            // has to be committed or rolled back.
            if (wkUpdaters.Count == 0)
                return;

            // The transaction is opened before the updater is built, so every mount update below
            // belongs to one commit or one rollback.
            TransactionManager.Get().CreateWorkspaceTransaction(
                wkInfo, LockingOperationType.Checkin);

            try
            {
                ResultUpdater wkUpdater = new ResultUpdater(wkInfo, localChgFinder, false);

                foreach (MountPointWithPath mount in wkUpdaters)
                {
                    // Each mount gets only its own set of reused directories, looked up by mount
                    // id.
                    UpdateWorkspace(mount, reusedDirs.GetMountAddedDirsLoadedFromHead(mount.Id), wkUpdater);
                }

                TransactionManager.Get().CommitWorkspaceTransaction(wkInfo);
            }
            catch
            {
                // A failure on any mount rolls back the whole transaction, and the bare throw then
                // rethrows the original exception with its stack trace.
                TransactionManager.Get().RollbackWorkspaceTransaction(wkInfo);
                throw;
            }
        }

        /// <summary>
        /// Updates only strict descendants of the given mount, never the mount itself. It writes
        /// through the caller's ResultUpdater and opens no transaction, so the caller owns commit
        /// and rollback.
        /// </summary>
        internal static void UpdateAddedDirsLoadedFromHeadUnderMount(
            MountPointWithPath mount,
            AddedDirsLoadedFromHead reusedDirs,
            CheckinChangesFinder<TreeChangedNode> localChgFinder,
            ResultUpdater wkUpdater)
        {
            List<MountPointWithPath> wkUpdaters = GetInvolvedChildrenMounts(
                mount, reusedDirs, localChgFinder);

            if (wkUpdaters.Count == 0)
                return;

            foreach (MountPointWithPath wkMount in wkUpdaters)
            {
                UpdateWorkspace(wkMount, reusedDirs.GetMountAddedDirsLoadedFromHead(wkMount.Id), wkUpdater);
            }
        }

        /// <summary>
        /// Example: if the needed mounts are [r/a/b] and the mount is r/a, ancestors are added to
        /// give [r/a/b, r/a, r], and filtering keeps only [r/a/b]. Each remaining id is then
        /// resolved to a mount with its path.
        /// </summary>
        static List<MountPointWithPath> GetInvolvedChildrenMounts(
            MountPointWithPath mount,
            AddedDirsLoadedFromHead reusedDirs,
            CheckinChangesFinder<TreeChangedNode> localChgFinder)
        {
            List<MountPointId> neededMounts = reusedDirs.GetMountPointsWithAddedDirsLoadedFromHead();
            AddMissingParents(neededMounts);
            FilterNotChildrenMounts(mount.Id, neededMounts);

            if (neededMounts.Count == 0)
                return new List<MountPointWithPath>(0);

            List<MountPointWithPath> result = new List<MountPointWithPath>();
            foreach (MountPointId mountId in neededMounts)
                result.Add(localChgFinder.GetXlinkMountPointWithPath(mountId));

            result.Sort(new MountPointCmPathComparer(PathHelper.GetPathSorter()));
            result.Reverse();
            return result;
        }

        /// <summary>
        /// The root mount always comes first when any mount is needed. If the root is the only
        /// needed mount, the list stops there. Otherwise ancestors are added, and the root id is
        /// skipped so that it is not listed twice.
        /// </summary>
        static List<MountPointWithPath> GetInvolvedMountsFromLeafsToRoot(
            MountPointWithPath rootMount,
            AddedDirsLoadedFromHead reusedDirs,
            CheckinChangesFinder<TreeChangedNode> localChgFinder)
        {
            List<MountPointId> neededMounts = reusedDirs.GetMountPointsWithAddedDirsLoadedFromHead();

            if (neededMounts.Count == 0)
                return new List<MountPointWithPath>(0);

            List<MountPointWithPath> result = new List<MountPointWithPath>();
            result.Add(rootMount);

            if (neededMounts.Count == 1 && neededMounts[0].Equals(rootMount.Id))
                return result;

            AddMissingParents(neededMounts);

            foreach (MountPointId mountId in neededMounts)
            {
                if (mountId.Equals(rootMount.Id))
                    continue;

                result.Add(localChgFinder.GetXlinkMountPointWithPath(mountId));
            }

            result.Sort(new MountPointCmPathComparer(PathHelper.GetPathSorter()));
            result.Reverse();
            return result;
        }

        /// <summary>
        /// Only the entries present on entry are walked, but each walk climbs that entry's whole
        /// parent chain. It stops at the first ancestor already in the list, so no duplicates are
        /// added. Example: [r/x/y] becomes [r/x/y, r/x, r].
        /// </summary>
        static void AddMissingParents(List<MountPointId> neededMounts)
        {
            int count = neededMounts.Count;
            for (int i = 0; i < count; i++)
            {
                MountPointId mountId = neededMounts[i].Parent;
                while (mountId != null)
                {
                    if (neededMounts.Contains(mountId))
                        break;

                    neededMounts.Add(mountId);
                    mountId = mountId.Parent;
                }
            }
        }

        /// <summary>
        /// Keeps only the ids that are strict descendants of mountId; the given mount itself is
        /// also removed.
        /// </summary>
        static void FilterNotChildrenMounts(MountPointId mountId, List<MountPointId> neededMounts)
        {
            // Traverse backwards to be able to remove items safely
            int index = neededMounts.Count - 1;
            while (index >= 0)
            {
                if (!IsChildrenMount(neededMounts[index], mountId))
                    neededMounts.RemoveAt(index);

                index--;
            }
        }

        /// <summary>
        /// A mount is never its own child. Every other mount counts as a child of the root; for any
        /// other parent, the child's ancestor chain is walked until it matches or runs out.
        /// </summary>
        static bool IsChildrenMount(MountPointId childMountId, MountPointId mountId)
        {
            if (mountId.Equals(childMountId))
                return false;

            if (mountId.IsRoot)
                return true;

            childMountId = childMountId.Parent;

            while (childMountId != null)
            {
                if (childMountId.Equals(mountId))
                    return true;

                childMountId = childMountId.Parent;
            }

            return false;
        }

        /// <summary>
        /// A new ResultFinder is built for each mount, so reused items from one mount never reach
        /// another mount's update.
        /// </summary>
        static void UpdateWorkspace(
            MountPointWithPath mount,
            MountAddedDirsLoadedFromHead reusedDirs,
            ResultUpdater wkUpdater)
        {
            ResultFinder resultFinder = new ResultFinder();
            reusedDirs.UpdateResultFinderWithReusedItems(resultFinder);
            wkUpdater.UpdateCheckinResultForDirectories(mount, resultFinder);
        }
    }
}
