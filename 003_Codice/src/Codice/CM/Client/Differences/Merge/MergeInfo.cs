/*
 * Computes all the conflicts of a three-way text merge once, while the object is built. The base,
 * source and destination files are read, and each side is diffed against the base into change
 * blocks. A single sweep over the two block lists then groups them into conflicts. GetStart and
 * GetEnd place each block on the base, CalculateConflicts groups blocks by those spans, and
 * IsAutomatic with AreSameChange decides whether a group needs the user. The files and the result
 * are exposed through get-only properties.
 */
using System.Collections.Generic;

namespace Codice.CM.Client.Differences.Merge
{
    /// <summary>
    /// Reads the three text contributors of a merge and finds where source and destination
    /// changed the base. Change blocks of the two sides that overlap or touch in the base form
    /// one conflict; every other change block is a conflict of its own that resolves
    /// automatically. Overlapping changes resolve automatically only when both sides made the
    /// very same change. Positions are 1-based base lines, as FileDiff gives them: an addition
    /// at base position p goes after base line p.
    /// </summary>
    public class MergeInfo
    {
        public TextFile BaseFile { get { return mBaseFile; } }
        public TextFile SrcFile { get { return mSrcFile; } }
        public TextFile DstFile { get { return mDstFile; } }
        public ConflictCollection Conflicts { get { return mConflicts; } }

        /// <summary>
        /// All three files are read with the tool's one comparison method, so lines compare alike
        /// on every side. Left is taken as the source and Right as the destination.
        /// </summary>
        public MergeInfo(MergeToolInfo toolInfo)
        {
            mBaseFile = ReadFile(toolInfo.Base, toolInfo.ComparisonMethod);
            mSrcFile = ReadFile(toolInfo.Left, toolInfo.ComparisonMethod);
            mDstFile = ReadFile(toolInfo.Right, toolInfo.ComparisonMethod);

            mConflicts = CalculateConflicts(
                GetBlocks(mBaseFile, mSrcFile),
                GetBlocks(mBaseFile, mDstFile));
        }

        static TextFile ReadFile(MergeFileInfo fileInfo, ComparisonMethodTypes comparisonMethod)
        {
            return new TextFile(fileInfo.FileName, comparisonMethod, fileInfo.Encoding);
        }

        static List<DifferencesBlock> GetBlocks(TextFile baseFile, TextFile file)
        {
            List<DifferencesBlock> result = FileDiff.GenerateDifferencesBlock(
                FileDiff.CalculateDifferences(baseFile, file));

            // A null block list becomes an empty one, so the sweep can read Count on either side
            // without checks.
            return result ?? new List<DifferencesBlock>();
        }

        ConflictCollection CalculateConflicts(
            List<DifferencesBlock> srcBlocks, List<DifferencesBlock> dstBlocks)
        {
            ConflictCollection result = new ConflictCollection();

            int srcIndex = 0;
            int dstIndex = 0;

            // Each pass takes at least one block, so the loop ends after at most srcBlocks.Count +
            // dstBlocks.Count passes.
            while (srcIndex < srcBlocks.Count || dstIndex < dstBlocks.Count)
            {
                List<DifferencesBlock> groupSrc = new List<DifferencesBlock>();
                List<DifferencesBlock> groupDst = new List<DifferencesBlock>();

                // The group starts with the block that starts first, then takes every block of
                // either side that overlaps or touches what the group already covers.
                int groupEnd;
                // When both sides start at the same point, the source block opens the group.
                if (dstIndex >= dstBlocks.Count ||
                    (srcIndex < srcBlocks.Count &&
                     GetStart(srcBlocks[srcIndex]) <= GetStart(dstBlocks[dstIndex])))
                {
                    groupEnd = GetEnd(srcBlocks[srcIndex]);
                    groupSrc.Add(srcBlocks[srcIndex++]);
                }
                else
                {
                    groupEnd = GetEnd(dstBlocks[dstIndex]);
                    groupDst.Add(dstBlocks[dstIndex++]);
                }

                while (true)
                {
                    if (srcIndex < srcBlocks.Count && GetStart(srcBlocks[srcIndex]) <= groupEnd)
                    {
                        groupEnd = System.Math.Max(groupEnd, GetEnd(srcBlocks[srcIndex]));
                        groupSrc.Add(srcBlocks[srcIndex++]);
                        continue;
                    }

                    if (dstIndex < dstBlocks.Count && GetStart(dstBlocks[dstIndex]) <= groupEnd)
                    {
                        groupEnd = System.Math.Max(groupEnd, GetEnd(dstBlocks[dstIndex]));
                        groupDst.Add(dstBlocks[dstIndex++]);
                        continue;
                    }

                    break;
                }

                // A group with blocks on one side only always resolves automatically.
                FileConflictTypes type = IsAutomatic(groupSrc, groupDst) ?
                    FileConflictTypes.Automatic : FileConflictTypes.NotAutomatic;

                if (type == FileConflictTypes.NotAutomatic)
                    result.NumNotAutomaticConflicts++;

                // A side with no blocks in the group is passed as null, not as an empty list.
                result.Conflicts.Add(new FileConflict(
                    groupSrc.Count > 0 ? groupSrc : null,
                    groupDst.Count > 0 ? groupDst : null,
                    GetInitialPosition(groupSrc, groupDst),
                    GetEndPosition(groupSrc, groupDst),
                    type));
            }

            return result;
        }

        bool IsAutomatic(List<DifferencesBlock> srcBlocks, List<DifferencesBlock> dstBlocks)
        {
            if (srcBlocks.Count == 0 || dstBlocks.Count == 0)
                return true;

            // Two or more blocks on either side make the group manual, even if the two sides
            // changed the same lines.
            if (srcBlocks.Count != 1 || dstBlocks.Count != 1)
                return false;

            return AreSameChange(srcBlocks[0], dstBlocks[0]);
        }

        bool AreSameChange(DifferencesBlock srcBlock, DifferencesBlock dstBlock)
        {
            if (srcBlock.Differences.Count != dstBlock.Differences.Count)
                return false;

            for (int i = 0; i < srcBlock.Differences.Count; i++)
            {
                ItemDiff srcDiff = srcBlock.Differences[i];
                ItemDiff dstDiff = dstBlock.Differences[i];

                // Removed lines have no text on the compared side, so the same type and base
                // position are enough for them. For other kinds, the compared lines must also have
                // the same text. ComparePosition is 1-based, hence the minus one.
                if (srcDiff.DiffType != dstDiff.DiffType ||
                    srcDiff.BasePosition != dstDiff.BasePosition)
                    return false;

                if (srcDiff.DiffType == DifferenceType.Removed)
                    continue;

                if (mSrcFile.GetString(srcDiff.ComparePosition - 1) !=
                    mDstFile.GetString(dstDiff.ComparePosition - 1))
                    return false;
            }

            return true;
        }

        // A block covers the base from its start to its end: a changed base line k covers
        // (k - 1, k), an addition after base line p only the point p.
        static int GetStart(DifferencesBlock block)
        {
            int result = int.MaxValue;

            foreach (ItemDiff diff in block.Differences)
            {
                int start = diff.DiffType == DifferenceType.Added ?
                    diff.BasePosition : diff.BasePosition - 1;

                result = System.Math.Min(result, start);
            }

            return result;
        }

        static int GetEnd(DifferencesBlock block)
        {
            // A block with no differences would yield int.MinValue here, and int.MaxValue from
            // GetStart.
            int result = int.MinValue;

            foreach (ItemDiff diff in block.Differences)
                result = System.Math.Max(result, diff.BasePosition);

            return result;
        }

        static int GetInitialPosition(
            List<DifferencesBlock> srcBlocks, List<DifferencesBlock> dstBlocks)
        {
            int result = int.MaxValue;

            if (srcBlocks.Count > 0)
                result = srcBlocks[0].Differences[0].BasePosition;

            if (dstBlocks.Count > 0)
                result = System.Math.Min(result, dstBlocks[0].Differences[0].BasePosition);

            return result;
        }

        static int GetEndPosition(
            List<DifferencesBlock> srcBlocks, List<DifferencesBlock> dstBlocks)
        {
            // This equals the groupEnd the sweep reached when it closed the group, since both take
            // the largest GetEnd of its blocks.
            int result = int.MinValue;

            foreach (DifferencesBlock block in srcBlocks)
                result = System.Math.Max(result, GetEnd(block));

            foreach (DifferencesBlock block in dstBlocks)
                result = System.Math.Max(result, GetEnd(block));

            return result;
        }

        readonly TextFile mBaseFile;
        readonly TextFile mSrcFile;
        readonly TextFile mDstFile;
        readonly ConflictCollection mConflicts;
    }
}
