/*
 * Writes the merged file for a merge whose conflicts are all automatic or resolved.
 * GenerateResultFile validates its inputs, then GenerateResult walks the conflicts in order.
 * Between conflicts it copies unchanged base lines, and for each conflict MergeResultLines emits
 * the merged lines from source and destination. The result is then saved in the requested
 * encoding.
 */
using System;
using System.Text;

namespace Codice.CM.Client.Differences.Merge
{
    public static class AutomaticMergeResultGenerator
    {
        public static void GenerateResultFile(TextFile baseFile, TextFile srcFile, TextFile dstFile,
            ConflictCollection conflicts, string resultFilePath, Encoding resultEncoding)
        {
            if (baseFile == null || srcFile == null || dstFile == null)
            {
                throw new ArgumentNullException("No contributors can be null.");
            }

            if (string.IsNullOrEmpty(resultFilePath))
            {
                throw new ArgumentException("The result file path cannot be empty.");
            }

            // A null collection is allowed and produces a plain copy of the base file. Any
            // non-automatic conflict aborts before anything is written.
            if (conflicts != null && conflicts.NumNotAutomaticConflicts != 0)
            {
                throw new Exception("Not automatic conflics have been found on automatic resolution");
            }

            TextFile resultFile = new TextFile(resultEncoding);
            GenerateResult(baseFile, srcFile, dstFile, conflicts, resultFile);
            resultFile.SaveAs(resultFilePath);
        }

        static void GenerateResult(
            TextFile baseFile, TextFile srcFile, TextFile dstFile,
            ConflictCollection conflicts, TextFile resultFile)
        {
            int prevConflictEndPosition = 0;

            if (conflicts != null)
            {
                foreach (FileConflict conflict in conflicts.Conflicts)
                {
                    // Conflicts must come in ascending base order. Example: with a 10-line base
                    // and one conflict whose previous position is 3 and end position is 5, three
                    // base lines are copied from position 1, then the conflict's lines follow, and
                    // the tail copy below takes 10 - 5 = 5 lines from position 6.
                    int numLinesToCopy = conflict.GetConflictPreviousPosition() - prevConflictEndPosition;

                    MergeResultLines.AddFileLines(
                        resultFile, baseFile, prevConflictEndPosition + 1, numLinesToCopy);

                    // Conflict types other than Automatic and Resolved add nothing here, yet their
                    // base range is still skipped because prevConflictEndPosition moves past it.
                    switch (conflict.Type)
                    {
                        case FileConflictTypes.Automatic:
                            MergeResultLines.AddLinesInAutomaticConflict(
                                resultFile, srcFile, dstFile, conflict);
                            break;
                        case FileConflictTypes.Resolved:
                            MergeResultLines.AddLinesInResolvedConflict(
                                resultFile, srcFile, dstFile, conflict);
                            break;
                    }
                    prevConflictEndPosition = conflict.EndPosition;
                }
            }

            // Copies the base lines left after the last conflict, or the whole base when there are
            // no conflicts.
            int numLinesBetweenSrcAndDst = baseFile.NumElements - prevConflictEndPosition;

            if (numLinesBetweenSrcAndDst == 0)
                return;

            MergeResultLines.AddFileLines(resultFile, baseFile, prevConflictEndPosition + 1, numLinesBetweenSrcAndDst);
        }
    }
}
