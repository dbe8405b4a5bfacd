using System;
using System.Collections.Generic;
using System.Linq;

using Codice.Foreign.P4.Tasks.CommandLine;

namespace Codice.Foreign.P4
{
    /// <summary>
    /// Maps each move-add depot path to the revision of the move-delete it came from, so a move can
    /// be replayed as one rename instead of an add plus a delete.
    /// </summary>
    public class P4MoveSourceFinder
    {
        P4MoveSourceFinder(
            Dictionary<string, P4RevisionSpec> moveDeletedRevisionSpecByMoveAddPath)
        {
            mMoveDeleteRevisionSpecByMoveAddPath = moveDeletedRevisionSpecByMoveAddPath;
        }

        public static P4MoveSourceFinder Build(
            IList<P4FileMetaData> p4Files,
            P4Params p4Params)
        {
            List<P4FileMetaData> moveAddFiles = p4Files.Where(
                p4File => p4File.HeadAction == P4FileAction.MoveAdd).ToList();

            // With no move-add files nothing can be matched, so the move-delete scan and the
            // history call are both skipped.
            if (moveAddFiles.Count == 0)
                return new P4MoveSourceFinder(new Dictionary<string, P4RevisionSpec>(0));

            List<P4FileMetaData> movedDeleteFiles = p4Files.Where(
                p4File => p4File.HeadAction == P4FileAction.MoveDelete).ToList();

            // Move-adds with no move-delete in the same set stay unmatched, and the finder answers
            // false for them.
            if (movedDeleteFiles.Count == 0)
                return new P4MoveSourceFinder(new Dictionary<string, P4RevisionSpec>(0));

            // Optimize the case when we have a single movedAdd & movedDelete file.
            // Avoid the expensive call to get the file(s) history and deduce from there.
            // In case there are multiple operations the call to get history is more expensive
            // but unavoidable
            if (moveAddFiles.Count == 1
                && movedDeleteFiles.Count == 1)
            {
                // With exactly one of each, the pair is taken as one move and the delete's head
                // revision is used as the source.
                return new P4MoveSourceFinder(
                    BuildIndexFromP4Files(moveAddFiles, movedDeleteFiles));
            }

            // With several moves the pairing is not clear from the metadata alone, so one batched
            // history call settles it.
            return new P4MoveSourceFinder(
                BuildIndexFromHistory(moveAddFiles, movedDeleteFiles, p4Params));
        }

        public bool TryGetMoveSourcePath(
            string moveAddPath,
            out string moveDeletePath)
        {
            // Only paths that were indexed by Build are found; any other path, including a plain
            // add, returns false.
            if (mMoveDeleteRevisionSpecByMoveAddPath.TryGetValue(
                    moveAddPath, out P4RevisionSpec moveDeleteRev))
            {
                moveDeletePath = moveDeleteRev.DepotPath;
                return true;
            }

            moveDeletePath = null;
            return false;
        }

        public bool TryGetMoveDeleteRevisionSpec(
            string moveAddPath,
            out P4RevisionSpec moveDeleteRev)
        {
            return mMoveDeleteRevisionSpecByMoveAddPath.TryGetValue(moveAddPath, out moveDeleteRev);
        }

        static Dictionary<string, P4RevisionSpec> BuildIndexFromP4Files(
            List<P4FileMetaData> moveAddFiles,
            List<P4FileMetaData> movedDeleteFiles)
        {
            Dictionary<string, P4RevisionSpec> result =
                new Dictionary<string, P4RevisionSpec>(1);

            P4FileMetaData movedDeleteFile = movedDeleteFiles[0];

            result.Add(
                moveAddFiles[0].DepotPath,
                new P4RevisionSpec(movedDeleteFile.DepotPath, movedDeleteFile.HeadRev));

            return result;
        }

        /// <summary>
        /// Pairs move-adds with move-deletes using up to two history entries per move-add. A
        /// move-delete is used at most once, so two move-adds never share one source.
        /// </summary>
        static Dictionary<string, P4RevisionSpec> BuildIndexFromHistory(
            List<P4FileMetaData> moveAddFiles,
            List<P4FileMetaData> movedDeleteFiles,
            P4Params p4Params)
        {
            Dictionary<string, P4FileMetaData> moveAddIndex =
                new Dictionary<string, P4FileMetaData>(moveAddFiles.Count);

            List<P4RevisionSpec> revSpecToAnalyze =
                new List<P4RevisionSpec>(moveAddFiles.Count);

            foreach (P4FileMetaData p4File in moveAddFiles)
            {
                moveAddIndex[p4File.DepotPath] = p4File;
                revSpecToAnalyze.Add(new P4RevisionSpec(p4File.DepotPath, p4File.HeadRev));
            }

            Dictionary<string, P4FileMetaData> movedDeleteIndex =
                new Dictionary<string, P4FileMetaData>(movedDeleteFiles.Count);

            foreach (P4FileMetaData p4File in movedDeleteFiles)
                movedDeleteIndex[p4File.DepotPath] = p4File;

            // Only move-add revisions are requested; a move-delete path can still show up when a
            // file's history crosses an earlier location.
            List<P4FileHistory> historyList = P4CommandLine.GetFilesHistory(
                revSpecToAnalyze, NUM_REVISIONS_TO_LOOK_FOR_MOVE_SOURCE, p4Params);

            Dictionary<string, P4RevisionSpec> moveSourceFilesIndex =
                new Dictionary<string, P4RevisionSpec>(moveAddFiles.Count);

            for (int i = 0; i < historyList.Count; i++)
            {
                P4FileHistory history = historyList[i];

                // A move-add entry is matched through its own "moved from" integration record.
                if (moveAddIndex.TryGetValue(
                        history.DepotPath, out P4FileMetaData moveAddFile))
                {
                    // Always get the first integration summary. We could get more than
                    // one integration summary because the search we performed possibly
                    // returned the head + more revisions down in history so whatever information
                    // we find is not accurate, and we need to traverse the entire history
                    // of the revision found until we hit the first change which is the commit
                    // that introduced the information we are looking for
                    // We will reach the correct depot path integration summary,
                    // Although one could arguably search for the correct integration summary
                    // including the head revision found, this behaviour is not guaranteed/documented
                    // in P4, and even though, the move information could be garbage collected and not
                    // be available.
                    if (!TryGetMoveDeletePathFromHistory(history, out P4RevisionSpec moveDeleteSpec))
                        continue;

                    // The recorded source must still be an unclaimed move-delete of this set, so
                    // sources from older moves or already paired deletes are ignored.
                    if (!movedDeleteIndex.Remove(moveDeleteSpec.DepotPath))
                        continue;

                    moveSourceFilesIndex[moveAddFile.DepotPath] = moveDeleteSpec;
                    continue;
                }

                // An entry for a move-delete path is treated as the older entry of the move-add
                // listed just before it.
                if (!movedDeleteIndex.TryGetValue(
                        history.DepotPath, out P4FileMetaData movedDeleteFile))
                    continue;

                // the move found could be a previous one on depo
                // make sure the next revision is a move add so we can match the whole move

                if (i == 0)
                    continue;

                if (!moveAddIndex.TryGetValue(
                        historyList[i - 1].DepotPath, out P4FileMetaData nextMoveAddFile))
                    continue;

                // we found a match, we need to remove the move add so the first match
                // is not skipped in case the user had a succession of moves

                movedDeleteIndex.Remove(movedDeleteFile.DepotPath);
                // Both sides are removed so later entries cannot match them again.
                moveAddIndex.Remove(nextMoveAddFile.DepotPath);

                moveSourceFilesIndex[nextMoveAddFile.DepotPath] =
                    new P4RevisionSpec(
                        movedDeleteFile.DepotPath,
                        movedDeleteFile.HeadRev);
            }

            return moveSourceFilesIndex;
        }

        static bool TryGetMoveDeletePathFromHistory(
            P4FileHistory history, out P4RevisionSpec moveDeleteRevSpec)
        {
            // Only the first "moved from" record counts; a null summary list counts as no move.
            P4RevisionIntegrationSummary moveDeleteSummary = history.IntegrationSummaries?
                .FirstOrDefault(e => e.How == MOVED_FROM);

            if (moveDeleteSummary == null)
            {
                moveDeleteRevSpec = default(P4RevisionSpec);
                return false;
            }

            moveDeleteRevSpec = new P4RevisionSpec(
                moveDeleteSummary.FilePath, moveDeleteSummary.RevNumber);
            return true;
        }

        readonly Dictionary<string, P4RevisionSpec> mMoveDeleteRevisionSpecByMoveAddPath;

        /// <summary>
        /// Two entries per file: the head revision plus one older one.
        /// </summary>
        const int NUM_REVISIONS_TO_LOOK_FOR_MOVE_SOURCE = 2;
        const string MOVED_FROM = "moved from";
    }
}
