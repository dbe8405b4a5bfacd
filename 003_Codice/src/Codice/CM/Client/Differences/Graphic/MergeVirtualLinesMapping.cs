using System.Collections.Generic;

namespace Codice.CM.Client.Differences.Graphic
{
    /// <summary>
    /// Stores the virtual lines mapping of a merge comparison.
    /// </summary>
    public class MergeVirtualLinesMapping
    {
        /// <summary>
        /// Source changeset.
        /// </summary>
        public List<int> Src
        {
            get { return mSrc; }
        }

        /// <summary>
        /// Ancestor changeset.
        /// </summary>
        public List<int> Base
        {
            get { return mBase; }
        }

        /// <summary>
        /// Destination changeset.
        /// </summary>
        public List<int> Dst
        {
            get { return mDst; }
        }

        /// <summary>
        /// Result changeset.
        /// </summary>
        public List<int> Result
        {
            get { return mResult; }
        }

        /// <summary>
        /// One list per side of the merge view. All are created once and only exposed through
        /// getters, so they are never replaced.
        /// </summary>
        List<int> mSrc;
        List<int> mBase;
        List<int> mDst;
        List<int> mResult;
    
        public MergeVirtualLinesMapping()
        {
            mSrc = new List<int>();
            mBase = new List<int>();
            mDst = new List<int>();
            // All four lists start empty and are filled in place by callers.
            mResult = new List<int>();
        }
    }
}
