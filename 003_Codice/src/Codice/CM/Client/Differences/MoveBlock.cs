/*
 * Pairs the base line range of a moved block with its compare line range; the four-integer
 * constructor builds both DifferenceRange objects and chains to the two-range one, which stores
 * them as given.
 */
namespace Codice.CM.Client.Differences
{
    public class MoveBlock
    {
        public DifferenceRange BaseRange
        {
            get
            {
                return mBaseRange;
            }
        }

        public DifferenceRange CompareRange
        {
            get
            {
                return mCompareRange;
            }
        }

        public MoveBlock(DifferenceRange baseRange, DifferenceRange compareRange)
        {
            mBaseRange = baseRange;
            mCompareRange = compareRange;
        }

        public MoveBlock(
            int baseStartLine,
            int baseEndLine,
            int compareStartLine,
            int compareEndLine) :
            this(new DifferenceRange(baseStartLine, baseEndLine),
            new DifferenceRange(compareStartLine, compareEndLine))
        {
        }

        DifferenceRange mBaseRange;
        DifferenceRange mCompareRange;
    }
}
