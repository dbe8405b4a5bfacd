/*
 * Checks the merge-to conflict resolutions. A JSON resolutions file is parsed and matched against
 * a merge result's file conflicts: entries with keep become a map from conflict to contributor
 * type, and entries naming a result file are recorded in MergeSolvedFileConflicts. A resolution
 * whose path matches no conflict makes Match throw. A second test runs the server-data cleanup for
 * a solved conflict whose result revision is a clone of the destination's, against an address with
 * no listener, and expects no exception.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.Client.BaseCommands.Merge;
using Codice.Client.BaseCommands.Merge.MergeTo;
using Codice.Client.BaseCommands.Merge.MergeTo.FileConflictsResolution;
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Serialization;
using Xunit;

namespace Codice.Tests.BaseCommands
{
    public class MergeToFileConflictResolutionsTests
    {
        [Fact]
        public void ResolutionsFileSolvesTheFileConflictsOfTheMerge()
        {
            // Both temporary files exist from here on, and the finally block deletes them even
            // when an assertion fails.
            string resultFile = Path.GetTempFileName();
            string resolutionsFile = Path.GetTempFileName();

            try
            {
                // The first entry picks a contributor with keep; the second names a result file,
                // so it is solved by that file rather than kept by type.
                File.WriteAllText(resolutionsFile,
                    "{ \"resolutions\": [ { \"path\": \"/src/a.c\", \"keep\": \"destination\" }," +
                    " { \"path\": \"/src/b.c\", \"resultFile\": " + Quote(resultFile) + " } ] }");

                RepositoryInfo repInfo = new RepositoryInfo(
                    new RepId(1), "code", "localhost:8087", Guid.NewGuid(), RepositoryType.VCS);
                MergeSource mergeSource = new MergeSource();
                mergeSource.repInfo = repInfo;

                // Item ids 10 and 11 are how MergeSolvedFileConflicts identifies the two conflicts
                // when it is queried by mount and item id below.
                FileConflict conflictA = Conflict("/src/a.c", 10);
                FileConflict conflictB = Conflict("/src/b.c", 11);
                MergeResult mergeResult = new MergeResult();
                mergeResult.ResultConflicts = new MergeTreeResult();
                mergeResult.ResultConflicts.FileConflicts.Add(conflictA);
                mergeResult.ResultConflicts.FileConflicts.Add(conflictB);

                MergeSolvedFileConflicts solved = new MergeSolvedFileConflicts();
                // Match returns only the keep-by-type entries and records the result-file entries
                // into solved.
                Dictionary<FileConflict, MergeContributorType> kept =
                    MatchMergeToFileConflictResolutions.Match(
                        ParseMergeToFileConflictResolutions.FromFile(resolutionsFile),
                        mergeSource, mergeResult, solved);

                // Kept by type: only a.c; b.c is solved by its result file, under the root mount.
                Assert.Single(kept);
                // The keep value destination maps to KeepDestination.
                Assert.Equal(MergeContributorType.KeepDestination, kept[conflictA]);

                // The expected mount is built from the same repInfo as the merge source, so its id
                // matches the one Match used.
                MountPointId rootMount =
                    MountPointWithPath.BuildNotLoadedRootMountPoint(repInfo).Mount.Id;
                // Item 11 (b.c) is marked resolved; item 10 (a.c) was kept by type and is not
                // marked here.
                Assert.True(solved.IsResolved(rootMount, 11));
                Assert.False(solved.IsResolved(rootMount, 10));
                // A result file given by path is not registered among the temporary result files.
                Assert.Empty(solved.GetTemporaryResultFiles());

                // A path that is not a file conflict of the merge is refused before anything is kept.
                Assert.Throws<CmClientException>(() => MatchMergeToFileConflictResolutions.Match(
                    ParseMergeToFileConflictResolutions.FromJson(
                        "{ \"resolutions\": [ { \"path\": \"/src/c.c\", \"keep\": \"source\" } ] }"),
                    mergeSource, mergeResult, new MergeSolvedFileConflicts()));
            }
            finally
            {
                File.Delete(resultFile);
                File.Delete(resolutionsFile);
            }
        }

        [Fact]
        public void CleaningUpKeepsTheDestinationOfAResultIdenticalToIt()
        {
            // Nothing listens at this server: removing any data there fails.
            MergeSource mergeSource = new MergeSource();
            mergeSource.repInfo = new RepositoryInfo(
                new RepId(1), "code", "127.0.0.1:1", Guid.NewGuid(), RepositoryType.VCS);

            // As the applier builds it for a result with the destination's content: a clone of
            // the destination revision, not uploaded.
            FileConflict conflict = Conflict("/src/a.c", 10);
            // Source and destination share one RevisionInfo (see Conflict), so these values are on
            // both sides, and the clone below copies them into the result revision.
            conflict.Dst.RevInfo.Id = 20;
            conflict.Dst.RevInfo.Size = 5;
            IntermediateFileConflict intermediate = new IntermediateFileConflict(conflict);
            intermediate.SetResultRevision(RevisionInfoCloner.CloneRevision(conflict.Dst.RevInfo));
            MergeConflictArray solvedConflicts = new MergeConflictArray();
            solvedConflicts.Add(intermediate);

            // Record.Exception returns null when the call completes, so the test passes only if
            // the cleanup raises nothing for this result although the server is unreachable.
            Assert.Null(Record.Exception(() =>
                MergeToFileConflictCleaner.DeleteMergeToFileConflictsServerData(
                    mergeSource, solvedConflicts)));
        }

        /// <summary>
        /// Source and destination are built from the same RevisionInfo object, so setting
        /// Dst.RevInfo fields in a test changes Src as well.
        /// </summary>
        static FileConflict Conflict(string path, long itemId)
        {
            RevisionInfo revInfo = new RevisionInfo();
            revInfo.ItemId = itemId;

            return new FileConflict(
                new DiffChanged(revInfo, 0, path, 1, Difference.DiffNodeStatus.Changed),
                new DiffChanged(revInfo, 0, path, 1, Difference.DiffNodeStatus.Changed));
        }

        static string Quote(string value)
        {
            // Doubles backslashes so a Windows temp path stays a valid JSON string; for example
            // C:\t\r.tmp becomes "C:\\t\\r.tmp".
            return "\"" + value.Replace("\\", "\\\\") + "\"";
        }
    }
}
