using System.Collections.Generic;

namespace Codice.CM.Client.Differences.Graphic
{
    /// <summary>
    /// Stores the data of inside line regions of a file diff.
    /// </summary>
    public class DiffInsideLineRegions
    {
        /// <summary>
        /// Left side (base file).
        /// </summary>
        public Dictionary<int, List<ColorInsideLineTextRegion>> Left
        {
            get { return mLeft; }
        }

        /// <summary>
        /// Right side (new file).
        /// </summary>
        public Dictionary<int, List<ColorInsideLineTextRegion>> Right
        {
            get { return mRight; }
        }

        /// <summary>
        /// Keyed by line number; each entry holds the coloured spans inside that line. Both maps
        /// are created once here and never replaced, so callers fill them in place.
        /// </summary>
        Dictionary<int, List<ColorInsideLineTextRegion>> mLeft;
        Dictionary<int, List<ColorInsideLineTextRegion>> mRight;

        public DiffInsideLineRegions()
        {
            mLeft = new Dictionary<int, List<ColorInsideLineTextRegion>>();
            // Starting empty means a line with no entry simply has no inside-line colouring.
            mRight = new Dictionary<int, List<ColorInsideLineTextRegion>>();
        }
    }
}
