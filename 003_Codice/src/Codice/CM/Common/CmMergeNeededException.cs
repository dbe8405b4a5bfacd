/*
 * Exception with the fixed id MERGE_NEEDED that keeps the source and destination changeset strings
 * in fields. GetExceptionArguments returns them as {source, destination}. The deserializing
 * constructor reads them back from mExceptionArgs by position and leaves either one null when the
 * array is too short.
 */
using System;
using System.Runtime.Serialization;

namespace Codice.CM.Common
{
    /// <summary>
    /// Summary description for CmMergeNeededException.
    /// </summary>
    [Serializable]
    public class CmMergeNeededException : CmException
    {
        /// <summary>
        /// The two changesets are not passed to the base constructor; they are only stored in the
        /// fields.
        /// </summary>
        public CmMergeNeededException(string srcChangeset, string dstChangeset)
            : base("MERGE_NEEDED")
        {
            mSrcChangeset = srcChangeset;
            mDstChangeset = dstChangeset;
        }

        public CmMergeNeededException(
            System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context) :
            base(info, context)
        {
            mSrcChangeset = mExceptionArgs.Length >= 1 ? (string)mExceptionArgs[0] : null;
            mDstChangeset = mExceptionArgs.Length >= 2 ? (string)mExceptionArgs[1] : null;
        }

        public override object[] GetExceptionArguments()
        {
            return new object[] { mSrcChangeset, mDstChangeset };
        }


        // private:
        string mSrcChangeset = null;
        string mDstChangeset = null;
    }
}
