/*
 * Records, after a push to Perforce, which depot file revision each Plastic revision id now
 * corresponds to. Each mapping is written through `P4RevisionStorage`, which is flushed at the
 * end. One entry point handles a branch populate, where files inherit the id of the revision they
 * were branched from. The other handles a submit, where files are matched by branch-relative path
 * to the diffs, falling back to the move source for moved-in files.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.Client.BaseCommands.Sync.Storage;
using Codice.Foreign.P4;
using Codice.Foreign.P4.Tasks.CommandLine;

namespace Codice.Client.BaseCommands.Sync
{
    internal static class MapP4PushedRevisions
    {
        /// <summary>
        /// For each file in the changelist, the first `branch from` integration gives the source
        /// spec. That spec's known revision id is then mapped to the new depot path and revision
        /// number. Files without that source or a known id are skipped. An empty changelist returns
        /// before `Flush`.
        /// </summary>
        internal static void MapPopulateBranch(
            string p4BranchPath,
            int changelistId,
            P4RevisionStorage revisionStorage,
            P4Params p4Params)
        {
            List<P4FileHistory> fileHistories = P4CommandLine.GetChangelistFilesHistory(
                p4BranchPath, changelistId, p4Params);

            if (fileHistories.Count == 0)
                return;

            foreach (P4FileHistory history in fileHistories)
            {
                P4RevisionSpec branchBaseRev;
                if (!TryFindBranchBaseRevision(
                    history.IntegrationSummaries, out branchBaseRev))
                    continue;

                long revisionId;
                if (!revisionStorage.TryGetRevisionIdFromSpec(
                    branchBaseRev, out revisionId))
                    continue;

                revisionStorage.SaveRevisionMapping(
                    revisionId, history.DepotPath, history.RevisionNumber);
            }

            revisionStorage.Flush();
        }

        /// <summary>
        /// Maps each non-deleted file in the submitted changelist to a revision id. Diffs are
        /// looked up by path first. Files moved into place with no matching diff fall back to their
        /// move-delete source.
        /// </summary>
        internal static void MapSubmit(
            string p4BranchPath,
            int changelistId,
            List<Difference> diffs,
            bool bIsCaseInsensitive,
            P4RevisionStorage revisionStorage,
            P4Params p4Params)
        {
            Dictionary<string, long> revisionIdByPath = IndexRevisionIdByPath(
                diffs, bIsCaseInsensitive);

            List<P4FileMetaData> fileMetaData =
                P4CommandLine.GetChangelistFileMetaData(p4BranchPath, changelistId, p4Params);

            P4MoveSourceFinder moveFinder = null;

            foreach (P4FileMetaData metaData in fileMetaData)
            {
                if (metaData.HeadAction == P4FileAction.Delete ||
                    metaData.HeadAction == P4FileAction.MoveDelete)
                    continue;

                long revisionId;
                // The key is the depot path minus the first `p4BranchPath.Length` characters. For
                // example, `//depot/main/src/a.c` under `//depot/main` gives `/src/a.c`.
                if (revisionIdByPath.TryGetValue(
                    metaData.DepotPath.Substring(p4BranchPath.Length), out revisionId))
                {
                    revisionStorage.SaveRevisionMapping(
                        revisionId, metaData.DepotPath, metaData.HeadRev);
                    continue;
                }

                if (metaData.HeadAction != P4FileAction.MoveAdd)
                    continue;

                // The move finder is built at most once per call, from the whole changelist, and
                // only when a move-add needs it.
                if (moveFinder == null)
                    moveFinder = P4MoveSourceFinder.Build(fileMetaData, p4Params);

                P4RevisionSpec moveDeleteRevisionSpec;
                if (!moveFinder.TryGetMoveDeleteRevisionSpec(
                    metaData.DepotPath, out moveDeleteRevisionSpec))
                    continue;

                if (!revisionStorage.TryGetRevisionIdFromSpec(
                    moveDeleteRevisionSpec, out revisionId))
                    continue;

                revisionStorage.SaveRevisionMapping(
                    revisionId, metaData.DepotPath, metaData.HeadRev);
            }

            revisionStorage.Flush();
        }

        /// <summary>
        /// Indexes file diffs by path, using invariant comparison that is case-insensitive when
        /// requested. Directories, diffs without `RevInfo` and deleted entries are skipped. A moved
        /// diff never overwrites a path already indexed; any other diff replaces an earlier entry
        /// for the same path.
        /// </summary>
        static Dictionary<string, long> IndexRevisionIdByPath(
            List<Difference> diffs, bool bIsCaseInsensitive)
        {
            Dictionary<string, long> result = new Dictionary<string, long>(
                diffs.Count,
                bIsCaseInsensitive ?
                    System.StringComparer.InvariantCultureIgnoreCase :
                    System.StringComparer.InvariantCulture);

            foreach (Difference diff in diffs)
            {
                if (diff.IsDirectory)
                    continue;

                if (diff.RevInfo == null)
                    continue;

                if (diff.Status == Difference.DiffNodeStatus.Deleted)
                    continue;

                if (diff.Status == Difference.DiffNodeStatus.Moved &&
                    result.ContainsKey(diff.Path))
                    continue;

                result[diff.Path] = diff.RevInfo.Id;
            }

            return result;
        }

        /// <summary>
        /// Returns the first summary whose `How` is exactly `branch from`. Null, empty, or no such
        /// entry gives false with a default spec.
        /// </summary>
        static bool TryFindBranchBaseRevision(
            List<P4RevisionIntegrationSummary> integrationSummaries,
            out P4RevisionSpec p4BaseRevision)
        {
            if (integrationSummaries == null || integrationSummaries.Count == 0)
            {
                p4BaseRevision = default(P4RevisionSpec);
                return false;
            }

            foreach (P4RevisionIntegrationSummary integrationSummary in
                integrationSummaries)
            {
                if (integrationSummary.How != "branch from")
                    continue;

                p4BaseRevision = new P4RevisionSpec(
                    integrationSummary.FilePath,
                    integrationSummary.RevNumber);

                return true;
            }

            p4BaseRevision = default(P4RevisionSpec);
            return false;
        }
    }
}
