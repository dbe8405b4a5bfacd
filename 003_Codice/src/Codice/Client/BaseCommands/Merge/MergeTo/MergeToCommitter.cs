/*
 * Commits a merge-to across a repository and its writable xlinks, depth first. CommitMergeTo
 * starts at an unloaded root mount, with the destination branch read from the server.
 * CommitMountMergeTo first commits each writable xlink conflict's submerge in the xlinked
 * repository. It then points that xlink at the changeset it just created, and only after that
 * commits the parent through opHandler.OpMergeTo. The createdCsets and neededMerges lists are
 * shared by the whole recursion, so they gather entries from every level.
 */
using System.Collections.Generic;

using Codice.Client.Commands;
using Codice.Client.Commands.Merge;
using Codice.Client.Commands.Xlinks;
using Codice.Client.Common;
using Codice.Client.Common.Xlinks;
using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Serialization;
using Codice.CM.Interfaces;

namespace Codice.Client.BaseCommands.Merge.MergeTo
{
    internal static class MergeToCommitter
    {
        /// <summary>
        /// When the destination branch id is not found, the branch lookup throws CmException
        /// BR_NOT_FOUND before anything is committed.
        /// </summary>
        internal static MergeToResult CommitMergeTo(
            MergeSource mergeSource,
            MergeConflictArray solvedConflicts,
            string comment,
            List<ClientMergeToResult.CreatedCsInfo> createdCsets,
            List<ClientMergeToResult.MergeInfo> neededMerges,
            IOperationsHandler opHandler)
        {
            // BuildNotLoadedRootMountPoint is okay if you check
            // the merge to from the command line, but not from the GUI!
            MountPointWithPath rootMount =
                MountPointWithPath.BuildNotLoadedRootMountPoint(mergeSource.repInfo);

            // We take the information from the server because if we use the information from
            // the workspace we will not be able to check the scm type.
            BranchInfo dstBrInfo = GetBranchInfo(mergeSource.repInfo, mergeSource.dstBrId);
            return CommitMountMergeTo(
                rootMount,
                mergeSource, solvedConflicts, dstBrInfo, comment,
                createdCsets, neededMerges, opHandler);
        }

        /// <summary>
        /// Children always commit before their parent, because the parent's xlink must name the
        /// child's new changeset. For a root with one xlink A, createdCsets receives A's changeset
        /// first and the root's second.
        /// </summary>
        static MergeToResult CommitMountMergeTo(
            MountPointWithPath mount,
            MergeSource mergeSource,
            MergeConflictArray solvedConflicts,
            BranchInfo dstBrInfo,
            string comment,
            List<ClientMergeToResult.CreatedCsInfo> createdCsets,
            List<ClientMergeToResult.MergeInfo> neededMerges,
            IOperationsHandler opHandler)
        {
            MergeToResult result;

            // Conflicts that are not writable xlinks are skipped here; OpMergeTo handles them as
            // part of solvedConflicts.
            for (int conflictIter = 0; conflictIter < solvedConflicts.Count; conflictIter ++)
            {
                ClientWritableXlinkConflict xlinkConflict = solvedConflicts[conflictIter] as ClientWritableXlinkConflict;
                if (xlinkConflict == null)
                    continue;

                MountPointWithPath xlinkMount =
                    XlinkMountPointBuilder.BuildXlinkMountPointWithServerPath(xlinkConflict, mount);
                DiffXlinkChanged xlinkResultDiff = MergeToXlinkResultBuilder.BuildResultXlinkDiff(
                    mount.RepSpec, xlinkMount.RepSpec, xlinkMount.MountPath, dstBrInfo, xlinkConflict);

                // The result diff is set before SolveXlinkBranchInfo, which reads ResultDiff.Xlink
                // from it.
                xlinkConflict.SetResult(xlinkResultDiff);

                BranchInfo xlinkDstBrInfo = SolveXlinkBranchInfo(
                    xlinkConflict.XlinkMergeSource, xlinkConflict.ResultDiff.Xlink, mergeSource.repInfo, dstBrInfo);

                // The recursion uses the xlink's own merge source and resolved conflicts, with the
                // same shared lists and the same comment.
                MergeToResult resultSubmerge = CommitMountMergeTo(
                    xlinkMount,
                    xlinkConflict.XlinkMergeSource,
                    xlinkConflict.ResolvedConflicts,
                    xlinkDstBrInfo,
                    comment,
                    createdCsets,
                    neededMerges,
                    opHandler);

                xlinkConflict.XlinkMergeResult = resultSubmerge.MergeResult;
                // This rewrites the xlink target to the child's created changeset GUID, so the
                // parent commit below records the new child changeset.
                UpdateResultXlinkDiffChangeset(
                    xlinkConflict.XlinkMergeSource.repInfo, xlinkConflict.ResultDiff, resultSubmerge.CreatedChangesetId);
            }

            // The list handed on includes the xlink conflicts just updated with their new targets.
            mergeSource.PreviousSolvedConflicts = solvedConflicts;

            result = opHandler.OpMergeTo(mergeSource, comment);
            // The changeset is recorded before the status is checked, so a rollback can delete it
            // even when a merge is still needed.
            createdCsets.Add(new ClientMergeToResult.CreatedCsInfo(mount, dstBrInfo, result.CreatedChangesetId));

            // Only the merge-needed status gets extra handling; every other status returns as is.
            if (result.MergeResult.ResultStatus != MergeResultStatus.MergeToResultMergeNeeded)
                return result;

            // The status becomes AncestorCalculated. The needed-merge entries of this mount's
            // direct children are replaced by one entry for this mount. For example, if child B
            // has an entry and the root also reports merge needed, B's entry is removed and the
            // root's is added.
            result.MergeResult.ResultStatus = MergeResultStatus.AncestorCalculated;
            RemoveChildrenNeededMerges(mount.Id, neededMerges);
            neededMerges.Add(
                new ClientMergeToResult.MergeInfo(mount, result.CreatedChangesetId, dstBrInfo));

            return result;
        }

        static void RemoveChildrenNeededMerges(
            MountPointId mountId,
            List<ClientMergeToResult.MergeInfo> neededMerges)
        {
            // iterate backwards because it can happen that intermediate 
            // children mounts could have failed their reserved merge...
            for (int i = neededMerges.Count - 1; i >= 0; i--)
            {
                // Only entries whose mount's parent id equals mountId match, so deeper descendants
                // are not touched here.
                if (!neededMerges[i].Mount.Id.Parent.Equals(mountId))
                    continue;

                neededMerges.RemoveAt(i);
            }
        }

        /// <summary>
        /// The lookup runs on the xlinked repository's server, because the xlink stores the
        /// changeset GUID rather than its id.
        /// </summary>
        static void UpdateResultXlinkDiffChangeset(
            RepositoryInfo repInfo, DiffXlinkChanged resultDiff, long resultCsetId)
        {
            ChangesetInfo xlinkCsetInfo = CmConnection.Get().GetItemHandler(repInfo.Server).
                GetChangesetInfo(repInfo.Id, resultCsetId);
            resultDiff.Xlink.SetNewChangeset(xlinkCsetInfo.GUID);
        }

        /// <summary>
        /// A positive destination branch id on the xlink merge source is read straight from the
        /// server. Otherwise the branch comes from the xlink's expansion rules relative to the
        /// parent's destination branch, and its id is written back into the merge source.
        /// </summary>
        static BranchInfo SolveXlinkBranchInfo(
            MergeSource xlinkMergeSource, Codice.CM.Common.Tree.Xlink resultXlink, RepositoryInfo parentRepInfo, BranchInfo parentDstBrInfo)
        {
            if (xlinkMergeSource.dstBrId > 0)
                return GetBranchInfo(xlinkMergeSource.repInfo, xlinkMergeSource.dstBrId);

            // If merging from the root mount point, we have taken the information from the 
            // server. If we are in this branch we are in a submerge, so we can use the local
            // client information (this represents a xlink).
            ClientXlink xlink = XlinkResolver.Get().ConvertXlinkToClientXlink(resultXlink, parentRepInfo);
            string dstBranch = string.Empty;
            BranchInfo xlinkDstBranchInfo = ClientXlinkBranchExpander.GetXlinkExpansionBranchInfo(
                dstBranch, xlink, parentDstBrInfo, parentDstBrInfo, true,
                new XlinkRulesUpdater(resultXlink));

            xlinkMergeSource.dstBrId = xlinkDstBranchInfo.Id;
            return xlinkDstBranchInfo;
        }

        /// <summary>
        /// A null answer from the server becomes CmException BR_NOT_FOUND, with the message
        /// "id@repspec".
        /// </summary>
        static BranchInfo GetBranchInfo(RepositoryInfo repInfo, long brId)
        {
            BranchInfo brInfo = CmConnection.Get().GetBranchHandler(repInfo.Server).GetBranchInfo(repInfo.Id, brId);
            if (brInfo != null)
                return brInfo;

            throw new CmException("BR_NOT_FOUND", string.Format("{0}@{1}",
                brId, repInfo.GetRepSpec().ToDisplayString()));
        }
    }
}
