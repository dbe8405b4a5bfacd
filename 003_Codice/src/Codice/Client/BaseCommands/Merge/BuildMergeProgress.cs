/*
 * Walks a merge tree result and its nested writable-xlink results to total the work a merge will
 * do. It returns an UpdateProgress holding byte size, file count and operation count. An explicit
 * stack replaces recursion: each writable xlink conflict pushes its nested result to be processed
 * later. Operations count applied adds, moves, deletes, source-modified files and
 * directory-conflict steps, except directory adds. The file count and size grow only for steps
 * whose item is neither an xlink change nor excluded by the per-list rules below.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Merge;

using Codice.Client.Commands.Merge;

namespace Codice.Client.BaseCommands.Merge
{
    public class BuildMergeProgress
    {
        public static UpdateProgress FromMergeTreeResult(MergeTreeResult mergeTreeResult)
        {
            UpdateProgress result = new UpdateProgress();
            int iNumberOfOps = 0;
            int iFilesCount = 0;
            long lFilesSize = 0;

            Stack<MergeTreeResult> stack = new Stack<MergeTreeResult>();
            stack.Push(mergeTreeResult);

            while (stack.Count > 0)
            {
                MergeTreeResult merge = stack.Pop();

                // Nested xlink results can be null, so a popped null is skipped.
                if (merge == null)
                    continue;

                foreach (Difference difference in merge.AddsToApply)
                {
                    // An xlink change counts as one operation but adds no file or size.
                    if (difference is DiffXlinkChanged)
                    {
                        iNumberOfOps++;
                        continue;
                    }

                    // A directory add counts nothing at all. For example, adds of a 10-byte file
                    // and a directory plus one move give 2 operations, 1 file, 10 bytes.
                    if (difference.RevInfo.Type == EnumRevisionType.enDirectory)
                        continue;

                    iNumberOfOps++;
                    iFilesCount++;
                    lFilesSize += difference.RevInfo.Size;
                }

                foreach (Difference difference in merge.MovesToApply)
                {
                    iNumberOfOps++;
                }

                foreach (Difference difference in merge.DeletesToApply)
                {
                    iNumberOfOps++;
                }

                foreach (FileConflict fileConflict in merge.FilesModifiedOnSource)
                {
                    iNumberOfOps++;

                    if (fileConflict.Src is DiffXlinkChanged)
                        continue;

                    iFilesCount++;
                    lFilesSize += fileConflict.Src.RevInfo.Size;
                }

                foreach (DirectoryConflict dirConflict in merge.GetAllDirectoryConflicts())
                {
                    if (dirConflict is ClientWritableXlinkConflict)
                    {
                        // The nested result is counted when popped, in place of any operations of
                        // this conflict itself.
                        stack.Push(((ClientWritableXlinkConflict)dirConflict).XlinkMergeResult.ResultConflicts);
                        continue;
                    }

                    if (dirConflict.HasOperationsToApply())
                    {
                        foreach (Difference difference in dirConflict.GetOperationsToApply())
                        {
                            iNumberOfOps++;

                            if (difference is DiffXlinkChanged)
                                continue;

                            // Applied deletes and moves count only as operations, not as files.
                            if (difference.Status == Difference.DiffNodeStatus.Deleted ||
                                difference.Status == Difference.DiffNodeStatus.Moved)
                                continue;

                            iFilesCount++;
                            lFilesSize += difference.RevInfo.Size;
                        }
                    }

                    if (dirConflict.HasOperationsToUndo())
                    {
                        foreach (Difference difference in dirConflict.GetOperationsToUndo())
                        {
                            iNumberOfOps++;

                            if (difference is DiffXlinkChanged)
                                continue;

                            // Undoing anything other than a delete counts only an operation;
                            // undoing a delete also counts the item as a file with its size.
                            if (difference.Status != Difference.DiffNodeStatus.Deleted)
                                continue;

                            iFilesCount++;
                            lFilesSize += difference.RevInfo.Size;
                        }
                    }
                }
            }

            // SetTotals takes size first, then file count, then operation count.
            result.SetTotals(lFilesSize, iFilesCount, iNumberOfOps);
            return result;
        }
    }
}
