using System.Collections.Generic;

namespace Codice.CM.Client.Differences.Graphic
{
    /// <summary>
    /// Stores the data to be visualized of a merge diff file.
    /// </summary>
    public class MergeRegions
    {
        /// <summary>
        /// Source changeset.
        /// </summary>
        public List<ColorTextRegion> Src
        {
            get { return mSrc; }
        }

        /// <summary>
        /// Ancestor changeset.
        /// </summary>
        public List<ColorTextRegion> Base
        {
            get { return mBase; }
        }

        /// <summary>
        /// Destination changeset.
        /// </summary>
        public List<ColorTextRegion> Dst
        {
            get { return mDst; }
        }

        /// <summary>
        /// Result changeset.
        /// </summary>
        public List<ColorTextRegion> Result
        {
            get { return mResult; }
        }

        /// <summary>
        /// The four sides of a merge view each get their own list. All are created here and never
        /// replaced, so callers always get the same instance through the getters.
        /// </summary>
        List<ColorTextRegion> mSrc;
        List<ColorTextRegion> mBase;
        List<ColorTextRegion> mDst;
        List<ColorTextRegion> mResult;

        public MergeRegions()
        {
            mSrc = new List<ColorTextRegion>();
            mBase = new List<ColorTextRegion>();
            mDst = new List<ColorTextRegion>();
            // Every list starts empty, so a side with no regions draws nothing rather than failing
            // on null.
            mResult = new List<ColorTextRegion>();
        }
    }
}
