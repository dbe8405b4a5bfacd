/*
 * Picks out the local changes whose items are the destination side of a merge conflict. It walks
 * the workspace root and every resolved writable xlink that has nested conflicts. Local changes
 * are first grouped by mount point. Each mount's conflict lists are matched against that mount's
 * group by item id or xlink GUID, and a matched change is moved from the group into the result so
 * it appears once. The result is empty when there are no local changes, the merge status is not
 * AncestorCalculated, or there are no conflicts.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Serialization;

using Codice.Client.Commands.Merge;

namespace Codice.Client.BaseCommands.Merge
{
    public static class CalculateLocalChangesInvolvedInMerge
    {
        public static List<ChangeInfo> Calculate(
            List<ChangeInfo> localChanges, MergeResult mergeResult)
        {
            List<ChangeInfo> involvedChanges = new List<ChangeInfo>();

            if (localChanges == null || localChanges.Count == 0)
                return involvedChanges;

            if (mergeResult.ResultStatus != MergeResultStatus.AncestorCalculated)
                return involvedChanges;

            if (mergeResult.ResultConflicts == null ||
                !mergeResult.ResultConflicts.HasConflicts())
                return involvedChanges;

            // The lists in this dictionary are consumed as matches are removed, so it is built
            // fresh for each call.
            Dictionary<MountPointId, List<ChangeInfo>> changesByMount =
                BuildChangesByMount(localChanges);

            WalkMountConflicts(
                MountPointId.WORKSPACE_ROOT,
                mergeResult.ResultConflicts,
                changesByMount,
                involvedChanges);

            return involvedChanges;
        }

        static void WalkMountConflicts(
            MountPointId mountId,
            MergeTreeResult merge,
            Dictionary<MountPointId, List<ChangeInfo>> changesByMount,
            List<ChangeInfo> result)
        {
            List<ChangeInfo> changed;

            // Recursion runs before this mount's group is looked up, so nested mounts are walked
            // even when this mount has no local changes; unresolved xlink conflicts and those
            // without nested conflicts are skipped.
            foreach (ClientWritableXlinkConflict xlinkConflict in merge.WritableXlinkConflicts)
            {
                if (!xlinkConflict.IsResolved())
                    continue;

                if (xlinkConflict.XlinkMergeResult == null ||
                    xlinkConflict.XlinkMergeResult.ResultConflicts == null ||
                    !xlinkConflict.XlinkMergeResult.ResultConflicts.HasConflicts())
                    continue;

                // The nested mount id is built from the source xlink's GUID and the current mount
                // id.
                WalkMountConflicts(
                    MountPointId.BuildForXlink(xlinkConflict.Src.Xlink.GUID, mountId),
                    xlinkConflict.XlinkMergeResult.ResultConflicts,
                    changesByMount,
                    result);
            }

            if (!changesByMount.TryGetValue(mountId, out changed))
                return;

            // Because matches are removed, a change named by several conflicts is added once, at
            // the first conflict in this order that names it.
            WalkConflicts(merge.EvilTwins, changed, result);
            WalkConflicts(merge.AddMoveConflicts, changed, result);
            WalkConflicts(merge.ChangeDeleteConflicts, changed, result);
            WalkConflicts(merge.CyleMoveConflicts, changed, result);
            WalkConflicts(merge.DeleteChangeConflicts, changed, result);
            WalkConflicts(merge.DeleteMoveConflicts, changed, result);
            WalkConflicts(merge.DivergentMoveConflicts, changed, result);
            WalkConflicts(merge.LoadedTwiceConflicts, changed, result);
            WalkConflicts(merge.MoveAddConflicts, changed, result);
            WalkConflicts(merge.MoveDeleteConflicts, changed, result);
            WalkConflicts(merge.MovedEvilTwins, changed, result);
            WalkConflicts(merge.DeleteMoveSourceConflicts, changed, result);
            WalkConflicts(merge.MoveSourceDeleteConflicts, changed, result);
            WalkConflicts(merge.FileConflicts, changed, result);
        }

        static void WalkConflicts(
            MergeConflictArray fileConflicts, List<ChangeInfo> changed, List<ChangeInfo> result)
        {
            foreach (MergeConflict conflict in fileConflicts)
                AddRelatedChangesByItem(conflict.GetDstItemId(), changed, result);
        }

        static void AddRelatedChangesByItem(
            object itemId, List<ChangeInfo> changes, List<ChangeInfo> result)
        {
            // Iterating backwards lets RemoveAt drop a match without shifting the entries not yet
            // visited.
            for (int i = changes.Count - 1; i >= 0; i--)
            {
                ChangeInfo local = changes[i];

                // Xlink changes are compared by their xlink GUID, other changes by their
                // revision's ItemId.
                if (local.IsXlink && !itemId.Equals(local.ClientXLink.GUID))
                    continue;

                if (!local.IsXlink && !itemId.Equals(local.RevInfo.ItemId))
                    continue;

                result.Add(local);
                changes.RemoveAt(i);
            }
        }

        static Dictionary<MountPointId, List<ChangeInfo>> BuildChangesByMount(
            List<ChangeInfo> changes)
        {
            Dictionary<MountPointId, List<ChangeInfo>> result =
                new Dictionary<MountPointId, List<ChangeInfo>>();

            foreach (ChangeInfo change in changes)
            {
                // An xlink change is grouped under its XlinkParentMount rather than under the
                // mount it links to.
                MountPointId mountId = change.IsXlink ?
                    change.XlinkParentMount.Id :
                    change.Mount.Id;

                List<ChangeInfo> changesForMount;
                if (!result.TryGetValue(mountId, out changesForMount))
                {
                    changesForMount = new List<ChangeInfo>();
                    result.Add(mountId, changesForMount);
                }

                changesForMount.Add(change);
            }

            return result;
        }
    }
}
