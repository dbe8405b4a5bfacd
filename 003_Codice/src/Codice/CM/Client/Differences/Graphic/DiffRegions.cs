using System.Collections.Generic;

namespace Codice.CM.Client.Differences.Graphic
{
    /// <summary>
    /// Stores the data to be visualized of a file diff.
    /// </summary>
    public class DiffRegions
    {
        /// <summary>
        /// Left side (base file).
        /// </summary>
        public List<ColorTextRegion> Left
        {
            get { return mLeft; }
        }

        /// <summary>
        /// Right side (new file).
        /// </summary>
        public List<ColorTextRegion> Right
        {
            get { return mRight; }
        }

        /// <summary>
        /// Both lists start empty and are never reassigned, so callers add regions through the
        /// getters.
        /// </summary>
        List<ColorTextRegion> mLeft;
        List<ColorTextRegion> mRight;

        public DiffRegions()
        {
            mLeft = new List<ColorTextRegion>();
            // An empty list on a side means nothing is coloured on that side.
            mRight = new List<ColorTextRegion>();
        }
    }
}
