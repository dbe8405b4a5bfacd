

/*
 * Bundles what the views need to draw one diff: the line mapping and diff regions as computed, a
 * clone of each that Mapping and DiffRegions expose and callers may replace, the inside-line
 * regions, and move and icon data.
 */
namespace Codice.CM.Client.Differences.Graphic
{
    public class DiffDrawingInfo
    {
        public bool IsSemanticDiff = false;

        public MoveDrawingInfo MoveInfo = null;

        public object DiffIcons = null;

        public DiffIconsData DiffIconsData = new DiffIconsData();

        VirtualLinesMapping mCollapsedMapping;
        DiffRegions mCollapsedDiffRegions;

        VirtualLinesMapping mMapping;
        DiffRegions mDiffRegions;
        DiffInsideLineRegions mInsideLineRegions;

        public VirtualLinesMapping Mapping {
            get { return mCollapsedMapping; }
            set { mCollapsedMapping = value; }
        }

        public DiffRegions DiffRegions {
            get { return mCollapsedDiffRegions; }
            set { mCollapsedDiffRegions = value; }
        }

        public DiffInsideLineRegions InsideLineRegions {
            get { return mInsideLineRegions; }
        }

        public VirtualLinesMapping OriginalMapping {
            get { return mMapping; }
            set { mMapping = value; }
        }

        public DiffRegions OriginalDiffRegions {
            get { return mDiffRegions; }
        }

        /// <summary>
        /// Reads the regions passed to the constructor, so assigning DiffRegions does not change
        /// the answer.
        /// </summary>
        public bool HasDifferences {
            get {
                return mDiffRegions.Left.Count > 0 || mDiffRegions.Right.Count > 0;
            }
        }

        public DiffDrawingInfo(
            VirtualLinesMapping mapping,
            DiffRegions diffRegions,
            DiffInsideLineRegions insideLineRegions)
        {
            mMapping = mapping;
            mDiffRegions = diffRegions;
            mInsideLineRegions = insideLineRegions;

            // Mapping and DiffRegions start from clones, while OriginalMapping and
            // OriginalDiffRegions keep the objects passed in. Inside-line regions are stored as
            // passed, with no clone.
            mCollapsedMapping = VirtualLinesMapping.Clone(mapping);
            mCollapsedDiffRegions = DiffRegions.Clone(diffRegions);

            this.MoveInfo = new MoveDrawingInfo();
        }
    }
}
