/*
 * Replaces the pending-changes changeset placeholder on the xlink diffs of a merge result with the
 * changeset GUID the workspace currently has for that xlink. It gathers destination xlink diffs
 * from change/delete conflicts and from writable xlink conflicts, keeping only those that point at
 * Xlink.PENDING_CHANGES_CSET. Each kept diff's xlink is then rewritten in place, using the tree
 * handler to look up the workspace xlink.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Tree;
using Codice.Client.BaseCommands.Update;
using Codice.Client.Commands;
using Codice.Client.Commands.Merge;
using Codice.Client.Commands.Xlinks;

namespace Codice.Client.BaseCommands.Merge
{
    internal static class WritableXlinkPendingChanges
    {
        internal static void RestoreDestinationCsetOnMergeResult(
            WorkspaceInfo wkInfo,
            MountPointId mountId,
            MergeResult merges,
            IWorkspaceTreeHandler treeHandler)
        {
            // Without conflicts there is nothing to fix. The list is built before any lookup, so
            // the tree handler is not queried when the list is empty.
            if (merges == null || merges.ResultConflicts == null)
                return;

            List<DiffXlinkChanged> diffsToFix = FindDiffsWithPendingChangesCset(
                merges.ResultConflicts);

            if (diffsToFix.Count == 0)
                return;

            RestoreDestinationCsets(wkInfo, mountId, diffsToFix, treeHandler);
        }

        static List<DiffXlinkChanged> FindDiffsWithPendingChangesCset(
            MergeTreeResult resultConflicts)
        {
            List<DiffXlinkChanged> diffsToFix = new List<DiffXlinkChanged>();

            foreach (ChangeDeleteConflict conflict in resultConflicts.DeleteChangeConflicts)
            {
                // Only change/delete conflicts whose destination side is an xlink change can carry
                // the placeholder; other destination kinds are skipped.
                if (!(conflict.Dst is DiffXlinkChanged))
                    continue;

                DiffXlinkChanged dstDiffXlink = (DiffXlinkChanged)conflict.Dst;
                if (!HasPendingChangesCset(dstDiffXlink))
                    continue;

                diffsToFix.Add(dstDiffXlink);
            }

            foreach (WritableXlinkConflict conflict in resultConflicts.WritableXlinkConflicts)
            {
                // A writable xlink conflict without a destination side has no destination
                // changeset to restore.
                if (conflict.Dst == null)
                    continue;

                if (!HasPendingChangesCset(conflict.Dst))
                    continue;

                diffsToFix.Add(conflict.Dst);
            }

            return diffsToFix;
        }

        static bool HasPendingChangesCset(DiffXlinkChanged xlinkDiff)
        {
            return xlinkDiff.Xlink.ChangesetGuid == Xlink.PENDING_CHANGES_CSET;
        }

        static void RestoreDestinationCsets(
            WorkspaceInfo wkInfo,
            MountPointId mountId,
            List<DiffXlinkChanged> diffsToFix,
            IWorkspaceTreeHandler treeHandler)
        {
            foreach (DiffXlinkChanged diff in diffsToFix)
            {
                // The xlink's mount point id is built from the xlink GUID together with the
                // containing mount id.
                ClientXlink clientXlink = treeHandler.GetXlinkForMountPointId(
                    wkInfo,
                    MountPointId.BuildForXlink(diff.Xlink.GUID, mountId));

                // The diff's xlink is mutated in place, so the merge result passed in carries the
                // restored changeset with no further copy.
                diff.Xlink.ChangesetGuid = clientXlink.ChangesetGuid;
            }
        }
    }
}
