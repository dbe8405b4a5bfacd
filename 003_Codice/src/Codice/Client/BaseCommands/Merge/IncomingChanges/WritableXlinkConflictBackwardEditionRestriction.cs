/*
 * Rejects incoming-changes merges where a writable xlink's nested merge reports
 * MergeNotNeededAlreadyConnected. The xlink results are walked breadth-first with a queue, and
 * each level carries the path prefix of its parents so the exception can name the full xlink path.
 */
using System.Collections.Generic;
using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.Client.Commands.Merge;
using Codice.Client.Common;

namespace Codice.Client.BaseCommands.Merge.IncomingChanges
{
    internal static class WritableXlinkConflictBackwardEditionRestriction
    {
        internal static void Check(MergeResult merges)
        {
            if (merges == null ||
                merges.ResultConflicts == null)
                return;

            // Each queued item pairs a nested result with the path prefix built so far; the root
            // starts with an empty prefix.
            Queue<MergeTreeResultWithPath> queuedConflicts = new Queue<MergeTreeResultWithPath>();

            queuedConflicts.Enqueue(
                new MergeTreeResultWithPath(merges.ResultConflicts, string.Empty));

            while (queuedConflicts.Count > 0)
            {
                MergeTreeResultWithPath conflictT = queuedConflicts.Dequeue();
                foreach (ClientWritableXlinkConflict xlinkConflict
                    in conflictT.Conflicts.WritableXlinkConflicts)
                {
                    if (xlinkConflict.XlinkMergeResult == null)
                        continue;

                    // Checked before the nested conflicts are queued, so the first backward
                    // edition found in breadth-first order is the one reported.
                    if (IsBackwardEdition(xlinkConflict.XlinkMergeResult.ResultStatus))
                    {
                        throw new CmClientException("INCOMING_WXLINK_BACKWARD_EDITION_NOT_SUPPORTED",
                            conflictT.ParentPath + xlinkConflict.Src.Path);
                    }

                    if (xlinkConflict.XlinkMergeResult.ResultConflicts == null)
                        continue;

                    // The prefix grows by plain concatenation. For example, "/lib" followed by a
                    // nested "/core" becomes "/lib/core".
                    queuedConflicts.Enqueue(new MergeTreeResultWithPath(
                        xlinkConflict.XlinkMergeResult.ResultConflicts,
                        conflictT.ParentPath + xlinkConflict.Src.Path));
                }
            }
        }

        static bool IsBackwardEdition(MergeResultStatus status)
        {
            return status == MergeResultStatus.MergeNotNeededAlreadyConnected;
        }

        /// <summary>
        /// Immutable pair of a merge tree result and the xlink path prefix that leads to it.
        /// </summary>
        struct MergeTreeResultWithPath
        {
            internal readonly MergeTreeResult Conflicts;
            internal readonly string ParentPath;

            internal MergeTreeResultWithPath(
                MergeTreeResult conflicts,
                string parentPath)
            {
                Conflicts = conflicts;
                ParentPath = parentPath;
            }
        }
    }
}
