/*
 * Lists workspace files that still contain unresolved conflict markers, as repository-style paths,
 * starting from the item ids recorded per mount in ConflictMarkersDataStore. ForAllMounts scans
 * each mount of the workspace tree that has recorded ids. ForChanges checks only a given set of
 * changes. ForMount also prunes ids from the store whose file is gone or has no pending markers
 * any more. FormatForMessage turns the list into indented text.
 */
using System.Collections.Generic;
using System.Text;

using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Tree;
using Codice.CM.WorkspaceServer;
using Codice.CM.WorkspaceServer.DataStore.Merge;
using Codice.CM.WorkspaceServer.Tree;

using Codice.Client.Commands;
using Codice.Client.Commands.WkTree;
using Codice.Client.Common;

namespace Codice.Client.BaseCommands.Merge
{
    public static class GetPendingConflictMarkersFiles
    {
        /// <summary>
        /// Only mounts in the current workspace tree that also have recorded ids are scanned, in
        /// the tree's mount order; ids of mounts missing from the tree are ignored.
        /// </summary>
        public static List<string> ForAllMounts(WorkspaceInfo wkInfo)
        {
            List<string> result = new List<string>();

            IDictionary
                <MountPointId, HashSet<long>> pendingConflictsByMount =
                    ConflictMarkersDataStore.GetAll(wkInfo);

            if (pendingConflictsByMount.Count == 0)
                return result;

            IList<MountPointWithPath> mountPoints =
                WorkspaceTreeCache.GetWorkspaceTree(wkInfo).GetMountPoints();

            foreach (MountPointWithPath mount in mountPoints)
            {
                if (!pendingConflictsByMount.ContainsKey(mount.Id))
                    continue;

                result.AddRange(ForMount(wkInfo, mount));
            }

            return result;
        }

        /// <summary>
        /// A change counts when its mount and revision are set, its item id is recorded for that
        /// mount, its path is new in this call, and the scanner still finds markers in the file.
        /// Unlike ForMount, this method never removes ids from the store.
        /// </summary>
        public static List<string> ForChanges(WorkspaceInfo wkInfo, List<ChangeInfo> changes)
        {
            List<string> result = new List<string>();

            if (changes == null || changes.Count == 0)
                return result;

            IDictionary
                <MountPointId, HashSet<long>> pendingConflictsByMount =
                    ConflictMarkersDataStore.GetAll(wkInfo);

            if (pendingConflictsByMount.Count == 0)
                return result;

            HashSet<string> alreadyCheckedPaths = new HashSet<string>();

            foreach (ChangeInfo change in changes)
            {
                if (change.Mount == null || change.RevInfo == null)
                    continue;

                HashSet<long> pendingConflictsInMount;

                if (!pendingConflictsByMount.TryGetValue(
                        change.Mount.Id, out pendingConflictsInMount) ||
                    !pendingConflictsInMount.Contains(change.RevInfo.ItemId))
                    continue;

                // HashSet.Add returns false for a path already seen, so duplicate changes scan the
                // file once and yield one entry; the set's default comparer is case-sensitive.
                if (!alreadyCheckedPaths.Add(change.Path))
                    continue;

                if (!ConflictMarkersScanner.IsPendingResolution(change.Path))
                    continue;

                result.Add(WorkspacePath.ClientToCM(
                    change.Path, wkInfo.ClientPath));
            }

            return result;
        }

        /// <summary>
        /// Ids whose content node is missing, or whose file no longer has pending markers, are
        /// collected during the loop and removed from the store in one call afterwards. The node's
        /// Name is treated as a client path both for scanning and for conversion.
        /// </summary>
        public static List<string> ForMount(WorkspaceInfo wkInfo, MountPointWithPath mount)
        {
            List<string> result = new List<string>();

            HashSet<long> pendingConflictItemIds = ConflictMarkersDataStore.GetItemIds(
                wkInfo, mount.Id);

            if (pendingConflictItemIds.Count == 0)
                return result;

            IWorkspaceTreeHandler treeHandler = CmConnection.Get().GetWorkspaceTreeHandler();

            HashSet<long> toRemove = new HashSet<long>();

            foreach (long itemId in pendingConflictItemIds)
            {
                WorkspaceTreeNode contentNode = treeHandler.GetWorkspaceContentForItem(
                    wkInfo, mount, itemId);

                if (contentNode != null &&
                    ConflictMarkersScanner.IsPendingResolution(contentNode.Name))
                {
                    result.Add(WorkspacePath.ClientToCM(
                        contentNode.Name, wkInfo.ClientPath));
                    continue;
                }

                toRemove.Add(itemId);
            }

            ConflictMarkersDataStore.Remove(wkInfo, mount.Id, toRemove);

            return result;
        }

        /// <summary>
        /// Each path is indented two spaces on its own line. TrimEnd drops the final line break and
        /// any trailing whitespace of the last path, and an empty list gives an empty string.
        /// </summary>
        public static string FormatForMessage(List<string> paths)
        {
            StringBuilder result = new StringBuilder();

            foreach (string path in paths)
                result.AppendLine(string.Format("  {0}", path));

            return result.ToString().TrimEnd();
        }
    }
}
