/*
 * Groups inside-line region data for the four sides of a merge: source, base, destination and
 * result. Each side maps an int key to a list of ColorInsideLineTextRegion. All four dictionaries
 * are created empty in the constructor and exposed only through getters, so callers fill them in
 * place and the properties never return null.
 */
using System.Collections.Generic;

namespace Codice.CM.Client.Differences.Graphic
{
    /// <summary>
    /// Stores the data of inside line regions of a merge diff.
    /// </summary>
    public class MergeInsideLineRegions
    {
        /// <summary>
        /// Source changeset.
        /// </summary>
        public Dictionary<int, List<ColorInsideLineTextRegion>> Src
        {
            get { return mSrc; }
        }

        /// <summary>
        /// Ancestor changeset.
        /// </summary>
        public Dictionary<int, List<ColorInsideLineTextRegion>> Base
        {
            get { return mBase; }
        }

        /// <summary>
        /// Destination changeset.
        /// </summary>
        public Dictionary<int, List<ColorInsideLineTextRegion>> Dst
        {
            get { return mDst; }
        }

        /// <summary>
        /// Result changeset.
        /// </summary>
        public Dictionary<int, List<ColorInsideLineTextRegion>> Result
        {
            get { return mResult; }
        }

        /// <summary>
        /// Nothing in the class reassigns these, so a reference taken from a property stays valid
        /// for the object's lifetime.
        /// </summary>
        Dictionary<int, List<ColorInsideLineTextRegion>> mSrc;
        Dictionary<int, List<ColorInsideLineTextRegion>> mBase;
        Dictionary<int, List<ColorInsideLineTextRegion>> mDst;
        Dictionary<int, List<ColorInsideLineTextRegion>> mResult;

        public MergeInsideLineRegions()
        {
            mSrc = new Dictionary<int, List<ColorInsideLineTextRegion>>();
            mBase = new Dictionary<int, List<ColorInsideLineTextRegion>>();
            mDst = new Dictionary<int, List<ColorInsideLineTextRegion>>();
            mResult = new Dictionary<int, List<ColorInsideLineTextRegion>>();
        }
    }
}
