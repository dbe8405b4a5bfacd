/*
 * Appends lines from the source and destination files to a merge result for one conflict, taking
 * only lines whose difference is Added or Replaced. An automatic conflict copies one whole block.
 * A resolved conflict interleaves source and destination lines in the order given by LinesOrigins.
 * Line positions in ItemDiff are one-based and are converted when read.
 */
using System;


namespace Codice.CM.Client.Differences.Merge
{
    internal static class MergeResultLines
    {
        /// <summary>
        /// Uses the first source block when there is one, else the first destination block; with
        /// neither, nothing is added. Further blocks in either list are not read.
        /// </summary>
        internal static void AddLinesInAutomaticConflict(
            TextFile result,
            TextFile src,
            TextFile dst,
            FileConflict conflict)
        {
            DifferencesBlock block = null;
            if (conflict.SrcDifferencesBlocks != null &&
                conflict.SrcDifferencesBlocks.Count > 0)
                block = conflict.SrcDifferencesBlocks[0];

            if (block != null)
            {
                AddBlockLines(result, src, block);
                return;
            }

            if (conflict.DstDifferencesBlocks != null &&
                conflict.DstDifferencesBlocks.Count > 0)
                block = conflict.DstDifferencesBlocks[0];

            if (block == null)
                return;

            AddBlockLines(result, dst, block);
        }

        internal static void AddLinesInResolvedConflict(
            TextFile result,
            TextFile src,
            TextFile dst,
            FileConflict conflict)
        {
            DifferencesBlock srcBlock = null;
            if (conflict.SrcDifferencesBlocks != null &&
                conflict.SrcDifferencesBlocks.Count > 0)
                srcBlock = conflict.SrcDifferencesBlocks[0];

            DifferencesBlock dstBlock = null;
            if (conflict.DstDifferencesBlocks != null &&
                conflict.DstDifferencesBlocks.Count > 0)
                dstBlock = conflict.DstDifferencesBlocks[0];

            // Each origin consumes the next difference of its side even when that line is skipped,
            // so the two counters stay in step with the block contents. The side named by
            // LinesOrigins must have a block with enough differences, or indexing fails.
            int nextSrcLine = 0;
            int nextDstLine = 0;
            foreach (LineOriginTypes lot in conflict.LinesOrigins)
            {
                ItemDiff lineDiff;
                if (lot.Equals(LineOriginTypes.FromSource))
                {
                    lineDiff = srcBlock.Differences[nextSrcLine++];
                    if (!IsLineNeeded(lineDiff))
                        continue;

                    AddFileLine(
                        result,
                        src,
                        lineDiff.ComparePosition);
                    continue;
                }

                // Any origin other than FromSource is taken from the destination.
                lineDiff = dstBlock.Differences[nextDstLine++];
                if (!IsLineNeeded(lineDiff))
                    continue;

                AddFileLine(
                    result,
                    dst,
                    lineDiff.ComparePosition);
            }
        }

        internal static void AddFileLines(
            TextFile result,
            TextFile contributor,
            int initialLine,
            int numLines)
        {
            for (int i = 0; i < numLines; i++)
                AddFileLine(result, contributor, initialLine + i);
        }

        internal static void AddFileLine(
            TextFile result,
            TextFile file,
            int line)
        {
            result.AddLine(file.GetString(line - 1));
        }

        static void AddBlockLines(
            TextFile result,
            TextFile contributor,
            DifferencesBlock block)
        {
            foreach (ItemDiff itemDiff in block.Differences)
            {
                if (!IsLineNeeded(itemDiff))
                    continue;

                AddFileLine(
                    result,
                    contributor,
                    itemDiff.ComparePosition);
            }
        }

        /// <summary>
        /// Any other difference type adds no line.
        /// </summary>
        static bool IsLineNeeded(ItemDiff diff)
        {
            return diff.DiffType.Equals(DifferenceType.Added) ||
                   diff.DiffType.Equals(DifferenceType.Replaced);
        }
    }
}
