/*
 * Builds a merge result in which each conflict is either written out merged or shown between
 * marker lines. A marked conflict shows destination text first, then the base text as context, a
 * splitter, and then the source text. GenerateResult walks the conflicts in base order and copies
 * unchanged base lines between them. AddConflictMarkers rebuilds each contributor's version of the
 * conflicted base range from its difference blocks. Marker lines take their line ending from the
 * text already written or else from the contributors, so they match the file's existing endings.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Codice.CM.Client.Differences.Merge
{
    public static class ConflictMarkersResultGenerator
    {
        /// <summary>
        /// Each {0} is filled with the matching label from ConflictMarkersLabels.
        /// </summary>
        const string DESTINATION_MARKER = "<<<<<<< destination: {0} (workspace)";
        const string BASE_MARKER = "||||||| base: {0} (common ancestor, context only)";
        const string SPLITTER_MARKER = "=======";
        const string SOURCE_MARKER = ">>>>>>> source: {0} (incoming)";

        public static bool GenerateResultFile(
            TextFile baseFile,
            TextFile srcFile,
            TextFile dstFile,
            ConflictCollection conflicts,
            ConflictMarkersLabels labels,
            bool bMarkAllConflicts,
            string resultFilePath,
            Encoding resultEncoding)
        {
            TextFile resultFile = new TextFile(resultEncoding);

            bool bHasConflicts = 
                GenerateResult(baseFile, 
                      srcFile, 
                      dstFile, 
                      conflicts, 
                      labels,
                      bMarkAllConflicts, 
                      resultFile);
            
            // The file is saved even when conflicts were marked; the return value tells the caller
            // whether markers are present.
            resultFile.SaveAs(resultFilePath);

            return bHasConflicts;
        }

        public static bool GenerateResult(
            TextFile baseFile, TextFile srcFile, TextFile dstFile,
            ConflictCollection conflicts, ConflictMarkersLabels labels,
            bool bMarkAllConflicts,
            TextFile resultFile)
        {
            bool bHasConflicts = false;
            int prevConflictEndPosition = 0;

            if (conflicts != null)
            {
                foreach (FileConflict conflict in conflicts.Conflicts)
                {
                    // Base lines between the previous conflict's end and this conflict's previous
                    // position are copied unchanged. For example, after a conflict ending at 5, a
                    // conflict whose previous position is 9 copies 4 lines starting at position 6.
                    int numLinesToCopy = conflict.GetConflictPreviousPosition() - prevConflictEndPosition;

                    MergeResultLines.AddFileLines(
                        resultFile, baseFile, prevConflictEndPosition + 1, numLinesToCopy);

                    prevConflictEndPosition = conflict.EndPosition;

                    // NotAutomatic conflicts always get markers. With bMarkAllConflicts set,
                    // Automatic and Resolved conflicts are marked too instead of merged.
                    if (bMarkAllConflicts || conflict.Type == FileConflictTypes.NotAutomatic)
                    {
                        AddConflictMarkers(
                            resultFile, baseFile, srcFile, dstFile,
                            conflict, labels);

                        bHasConflicts = true;
                    }
                    else
                        AddResolvedConflictLines(
                            resultFile, baseFile, srcFile, dstFile, conflict);
                }
            }

            // Copies the trailing base lines after the last conflict, or the whole base when no
            // conflicts exist.
            int numLinesBetweenSrcAndDst = baseFile.NumElements - prevConflictEndPosition;

            if (numLinesBetweenSrcAndDst == 0)
                return bHasConflicts;

            MergeResultLines.AddFileLines(resultFile, baseFile, prevConflictEndPosition + 1, numLinesBetweenSrcAndDst);

            return bHasConflicts;
        }

        static void AddResolvedConflictLines(
            TextFile result, TextFile baseFile, TextFile src, TextFile dst, FileConflict conflict)
        {
            // Only Automatic and Resolved conflicts produce lines here; any other type adds
            // nothing for its range.
            switch (conflict.Type)
            {
                case FileConflictTypes.Automatic:
                    MergeResultLines.AddLinesInAutomaticConflict(
                        result, src, dst, conflict);
                    break;
                case FileConflictTypes.Resolved:
                    MergeResultLines.AddLinesInResolvedConflict(
                        result, src, dst, conflict);
                    break;
            }
        }

        static void AddConflictMarkers(
            TextFile result, TextFile baseFile, TextFile src, TextFile dst, FileConflict conflict, ConflictMarkersLabels labels)
        {
            // The conflict covers base lines from previous position + 1 through EndPosition
            // inclusive, and the two contributor sections and the base section are all built over
            // that range.
            int conflictPreviousPosition = conflict.GetConflictPreviousPosition();

            AddMarkerLine(result, baseFile, src, dst, string.Format(DESTINATION_MARKER, labels.Destination));

            AddContributorLines(
                result, baseFile, dst, conflict.DstDifferencesBlocks,
                conflictPreviousPosition, conflict.EndPosition);

            AddMarkerLine(result, baseFile, src, dst, string.Format(BASE_MARKER, labels.Base));

            AddBaseLines(result, baseFile, conflictPreviousPosition + 1, conflict.EndPosition);

            AddMarkerLine(result, baseFile, src, dst, SPLITTER_MARKER);

            AddContributorLines(
                result, baseFile, src, conflict.SrcDifferencesBlocks,
                conflictPreviousPosition, conflict.EndPosition);

            AddMarkerLine(result, baseFile, src, dst, string.Format(SOURCE_MARKER, labels.Source));
        }

        static void AddContributorLines(
            TextFile result,
            TextFile baseFile,
            TextFile contributor,
            List<DifferencesBlock> blocks,
            int previousPosition,
            int endPosition)
        {
            // Cursor holding the next base line in the conflict range not yet emitted for this
            // contributor.
            int contributorPositionPrevToConflict = previousPosition + 1;

            if (blocks != null)
            {
                foreach (DifferencesBlock block in blocks)
                {
                    foreach (ItemDiff diff in block.Differences)
                    {
                        // An added line belongs after base line BasePosition, so base lines up to
                        // and including it are copied first. Math.Max keeps the cursor from moving
                        // backwards when several lines are added after the same base line.
                        // Example, range 4..6 with a line added after base 4 and base 6 deleted:
                        // base 4 is copied and the added line follows. The deletion then copies
                        // base 5 and moves the cursor to 7, and the final copy from 7 to 6 adds
                        // nothing.
                        if (diff.DiffType == DifferenceType.Added)
                        {
                            AddBaseLines(result, baseFile, contributorPositionPrevToConflict, diff.BasePosition);

                            contributorPositionPrevToConflict = Math.Max(
                                contributorPositionPrevToConflict, diff.BasePosition + 1);

                            MergeResultLines.AddFileLine(result, contributor, diff.ComparePosition);
                        }
                        else
                        {
                            // Any other difference consumes base line BasePosition: base lines
                            // before it are copied and the cursor skips it. Only a Replaced
                            // difference puts the contributor's line in its place.
                            AddBaseLines(result, baseFile, contributorPositionPrevToConflict, diff.BasePosition - 1);

                            contributorPositionPrevToConflict = diff.BasePosition + 1;

                            if (diff.DiffType == DifferenceType.Replaced)
                            {
                                MergeResultLines.AddFileLine(result, contributor, diff.ComparePosition);
                            }
                        }
                    }
                }
            }

            // Copies the base lines after the last difference, up to the end of the conflict
            // range.
            AddBaseLines(
                result, baseFile, contributorPositionPrevToConflict, endPosition);
        }

        static void AddBaseLines(TextFile result, TextFile baseFile, int fromLine, int toLine)
        {
            // The range is inclusive at both ends; an inverted range such as 7..6 writes nothing.
            if (toLine < fromLine) return;
            MergeResultLines.AddFileLines(result, baseFile, fromLine, toLine - fromLine + 1);
        }

        static void AddMarkerLine(TextFile result, TextFile baseFile, TextFile src, TextFile dst, string marker)
        {
            string markerEol = CalculateMarkerEol(result, baseFile, src, dst);

            // If the last written line has no ending, one is appended so the marker begins on its
            // own line.
            if (result.NumElements > 0)
            {
                string lastLine = result.GetString(result.NumElements - 1);
                if (!TextLine.HasEol(lastLine))
                    result.ReplaceLine(result.NumElements-1, lastLine + markerEol);
            }

            result.AddLine(marker + markerEol);
        }

        static string CalculateMarkerEol(TextFile result, TextFile baseFile, TextFile src, TextFile dst)
        {
            // Prefers the ending of the most recent line already written, so markers follow the
            // endings around them. Failing that, it uses the first ending found in destination,
            // then base, then source, and finally Environment.NewLine.
            for (int i = result.NumElements - 1; i >= 0; i--)
            {
                string line = result.GetString(i);
                if (TextLine.HasEol(line))
                    return TextLine.GetEolFromString(line);
            }

            string defaultEol = GetFirstEol(dst);

            if (defaultEol.Length > 0)
                return defaultEol;

            defaultEol = GetFirstEol(baseFile);

            if (defaultEol.Length > 0)
                return defaultEol;

            defaultEol = GetFirstEol(src);
            return defaultEol.Length > 0 ? defaultEol : Environment.NewLine;
        }

        static string GetFirstEol(TextFile file)
        {
            for (int i = 0; i < file.NumElements; i++)
            {
                string line = file.GetString(i);
                if (TextLine.HasEol(line))
                    return TextLine.GetEolFromString(line);
            }

            // An empty string signals that no line in the file has an ending.
            return string.Empty;
        }
    }
}
