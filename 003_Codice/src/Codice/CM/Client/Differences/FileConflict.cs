/*
 * Describes one conflict between source and destination changes over InitialPosition to
 * EndPosition, carrying the difference blocks from each side, a conflict type and optionally
 * per-line origins. Each of the four constructors checks the type with Enum.IsDefined before
 * storing anything and throws a localized Exception otherwise. The single-block constructors wrap
 * each non-null block in a new one-item list, while the list constructors keep the caller's lists.
 * GetConflictPreviousPosition and the first and last accessors read those lists through
 * ObtainFirstDifference and ObtainLastDifference, which tolerate null or empty lists.
 */
using System;
using System.Collections.Generic;

namespace Codice.CM.Client.Differences
{
    public class FileConflict
    {
        /// <summary>
        /// Either list may stay null: the single-block constructors leave it null when given a null
        /// block, and the list constructors store whatever was passed, including null.
        /// </summary>
        private List<DifferencesBlock> m_srcDiffBlocks;
        private List<DifferencesBlock> m_dstDiffBlocks;

        private int m_initalPosition;
        private int m_endPosition;

        /// <summary>
        /// Public and writable; only the constructors taking origins set it, so after the other two
        /// it stays null unless a caller assigns it.
        /// </summary>
        public List<LineOriginTypes> LinesOrigins;

        private FileConflictTypes m_type;

        public List<DifferencesBlock> SrcDifferencesBlocks
        {
            get { return m_srcDiffBlocks; }
        }

        public List<DifferencesBlock> DstDifferencesBlocks
        {
            get { return m_dstDiffBlocks; }
        }

        public int InitialPosition
        {
            get { return m_initalPosition; }
        }

        public int EndPosition
        {
            get { return m_endPosition; }
        }

        public FileConflictTypes Type
        {
            get { return m_type; }
        }

        /// <summary>
        /// An undefined value, such as a cast integer outside the enum, is rejected before any
        /// field is set; a null block simply leaves its side's list null.
        /// </summary>
        public FileConflict(
            DifferencesBlock srcDiffBlock,
            DifferencesBlock dstDiffBlock,
            int intialPostion,
            int endPosition,
            FileConflictTypes type)
        {
            if (Enum.IsDefined(typeof(FileConflictTypes), type))
            {
                if (srcDiffBlock != null)
                {
                    m_srcDiffBlocks = new List<DifferencesBlock>();
                    m_srcDiffBlocks.Add(srcDiffBlock);
                }
                if (dstDiffBlock != null)
                {
                    m_dstDiffBlocks = new List<DifferencesBlock>();
                    m_dstDiffBlocks.Add(dstDiffBlock);
                }
                m_initalPosition = intialPostion;
                m_endPosition = endPosition;
                m_type = type;
            }
            else
            {
                throw new Exception(
                    DifferencesLocalization.GetString(DifferencesLocalization.Name.NotValidFileConflictType));
            }
        }

        /// <summary>
        /// The lists are stored by reference, not copied, so blocks the caller adds or removes
        /// later show up through SrcDifferencesBlocks and DstDifferencesBlocks.
        /// </summary>
        public FileConflict(
            List<DifferencesBlock> srcDiffBlocks,
            List<DifferencesBlock> dstDiffBlocks,
            int intialPostion,
            int endPosition,
            FileConflictTypes type)
        {
            if (Enum.IsDefined(typeof(FileConflictTypes), type))
            {
                m_srcDiffBlocks = srcDiffBlocks;
                m_dstDiffBlocks = dstDiffBlocks;
                m_initalPosition = intialPostion;
                m_endPosition = endPosition;
                m_type = type;
            }
            else
            {
                throw new Exception(
                    DifferencesLocalization.GetString(DifferencesLocalization.Name.NotValidFileConflictType));
            }
        }

        /// <summary>
        /// Same as the first single-block form, and also stores the origins list by reference in
        /// LinesOrigins.
        /// </summary>
        public FileConflict(
            DifferencesBlock srcDiffBlock,
            DifferencesBlock dstDiffBlock,
            int intialPostion,
            int endPosition,
            List<LineOriginTypes> origins,
            FileConflictTypes type)
        {
            if (Enum.IsDefined(typeof(FileConflictTypes), type))
            {
                if (srcDiffBlock != null)
                {
                    m_srcDiffBlocks = new List<DifferencesBlock>();
                    m_srcDiffBlocks.Add(srcDiffBlock);
                }
                if (dstDiffBlock != null)
                {
                    m_dstDiffBlocks = new List<DifferencesBlock>();
                    m_dstDiffBlocks.Add(dstDiffBlock);
                }
                m_initalPosition = intialPostion;
                m_endPosition = endPosition;
                m_type = type;
                LinesOrigins = origins;
            }
            else
            {
                throw new Exception(
                    DifferencesLocalization.GetString(DifferencesLocalization.Name.NotValidFileConflictType));
            }
        }

        /// <summary>
        /// Same as the list form plus LinesOrigins; all three lists are kept by reference.
        /// </summary>
        public FileConflict(
            List<DifferencesBlock> srcDiffBlocks,
            List<DifferencesBlock> dstDiffBlocks,
            int intialPostion,
            int endPosition,
            List<LineOriginTypes> origins,
            FileConflictTypes type)
        {
            if (Enum.IsDefined(typeof(FileConflictTypes), type))
            {
                m_srcDiffBlocks = srcDiffBlocks;
                m_dstDiffBlocks = dstDiffBlocks;
                m_initalPosition = intialPostion;
                m_endPosition = endPosition;
                m_type = type;
                LinesOrigins = origins;
            }
            else
            {
                throw new Exception(
                    DifferencesLocalization.GetString(DifferencesLocalization.Name.NotValidFileConflictType));
            }
        }

        /// <summary>
        /// Starts one before InitialPosition and moves forward one when the side whose first
        /// difference has the lower BasePosition begins with an Added difference; on a tie both
        /// must be Added, and with only one side present that side alone decides. Example:
        /// InitialPosition 10, source first difference Added at base 4, destination Deleted at base
        /// 6 gives 10; with the destination Deleted at 3 instead it gives 9; with no differences on
        /// either side it gives 9.
        /// </summary>
        public int GetConflictPreviousPosition()
        {
            int previusPosition = InitialPosition - 1;
            ItemDiff srcDiff = ObtainFirstDifference(SrcDifferencesBlocks);
            ItemDiff dstDiff = ObtainFirstDifference(DstDifferencesBlocks);

            if (srcDiff != null && dstDiff != null)
            {
                if (srcDiff.BasePosition < dstDiff.BasePosition)
                {
                    if (srcDiff.DiffType.Equals(
                        DifferenceType.Added))
                    {
                        previusPosition++;
                    }
                }
                else if (dstDiff.BasePosition < srcDiff.BasePosition)
                {
                    if (dstDiff.DiffType.Equals(
                        DifferenceType.Added))
                    {
                        previusPosition++;
                    }
                }
                else if (srcDiff.DiffType.Equals(dstDiff.DiffType) &&
                    srcDiff.DiffType.Equals(DifferenceType.Added))
                {
                    previusPosition++;
                }
            }
            else if (srcDiff != null)
            {
                if (srcDiff.DiffType.Equals(
                    DifferenceType.Added))
                {
                    previusPosition++;
                }
            }
            else if (dstDiff != null)
            {
                if (dstDiff.DiffType.Equals(
                    DifferenceType.Added))
                {
                    previusPosition++;
                }
            }

            return previusPosition;
        }

        /// <summary>
        /// Each of these four accessors may return null, so callers must check before reading
        /// BasePosition or DiffType.
        /// </summary>
        public ItemDiff GetFirstSourceDifference()
        {
            return ObtainFirstDifference(SrcDifferencesBlocks);
        }

        public ItemDiff GetFirstDestinationDifference()
        {
            return ObtainFirstDifference(DstDifferencesBlocks);
        }

        public ItemDiff GetLastSourceDifference()
        {
            return ObtainLastDifference(SrcDifferencesBlocks);
        }

        public ItemDiff GetLastDestinationDifference()
        {
            return ObtainLastDifference(DstDifferencesBlocks);
        }

        /// <summary>
        /// Looks only at the first block: if that block is null or has no differences the result is
        /// null, even when a later block holds differences.
        /// </summary>
        private ItemDiff ObtainFirstDifference(List<DifferencesBlock> differencesBlocks)
        {
            if (differencesBlocks == null || differencesBlocks.Count == 0)
                return null;

            DifferencesBlock differencesBlock = differencesBlocks[0];

            if (differencesBlock == null ||
                differencesBlock.Differences == null ||
                differencesBlock.Differences.Count == 0)
                return null;

            return differencesBlock.Differences[0];
        }

        /// <summary>
        /// Mirror of ObtainFirstDifference on the last block and its last difference; a null or
        /// empty last block yields null.
        /// </summary>
        private ItemDiff ObtainLastDifference(List<DifferencesBlock> differencesBlocks)
        {
            if (differencesBlocks == null || differencesBlocks.Count == 0)
                return null;

            DifferencesBlock differencesBlock = differencesBlocks[differencesBlocks.Count - 1];

            if (differencesBlock == null ||
                differencesBlock.Differences == null ||
                differencesBlock.Differences.Count == 0)
                return null;

            return differencesBlock.Differences[differencesBlock.Differences.Count - 1];
        }
    }
}
