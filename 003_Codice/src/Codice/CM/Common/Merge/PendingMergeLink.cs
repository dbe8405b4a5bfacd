/*
 * Holds a merge link between a base changeset and a source changeset, with its merge type and an
 * optional array of per-revision merge changes.
 */
using System;
using Codice.LogWrapper;

namespace Codice.CM.Common.Merge
{
    [Serializable]
    public class PendingMergeLink
    {
        public PendingMergeLink(long baseCsetId, long sourceCsetId, MergeType mergeType)
        {
            mBaseChangesetId = baseCsetId;
            mSourceChangesetId = sourceCsetId;
            mMergeType = mergeType;
        }

        public PendingMergeLink(long baseCsetId, long sourceCsetId, MergeType mergeType,
            MergeChange[] revisionMerges) : this(baseCsetId, sourceCsetId, mergeType)
        {
            mRevisionMerges = revisionMerges;
        }

        public long BaseChangesetId { get { return mBaseChangesetId; } }

        public long SourceChangesetId { get { return mSourceChangesetId; } }

        public MergeType MergeType { get { return mMergeType; } }

        public MergeChange[] RevisionMerges
        {
            get { return mRevisionMerges; }
            set { mRevisionMerges = value; }
        }

        /// <summary>
        /// False for both a null array and an empty one.
        /// </summary>
        public bool HasRevisionMerges
        {
            get { return mRevisionMerges != null && mRevisionMerges.Length != 0; }
        }

        /// <summary>
        /// Equality uses the two changeset ids and the merge type; RevisionMerges is ignored, so
        /// links that differ only in their revision merges are equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            PendingMergeLink mergeLink = obj as PendingMergeLink;
            if (mergeLink == null)
                return false;

            if (mBaseChangesetId != mergeLink.BaseChangesetId)
                return false;

            if (mSourceChangesetId != mergeLink.SourceChangesetId)
                return false;

            if (mMergeType != mergeLink.MergeType)
                return false;

            return true;
        }

        /// <summary>
        /// Hashes the same three fields Equals compares, joined as text: base 10, source 20 and
        /// type byte 1 give "10#20#1", so equal links always hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            string toHash = string.Format("{0}#{1}#{2}",
                mBaseChangesetId, mSourceChangesetId, (byte)mMergeType);

            return toHash.GetHashCode();
        }

        long mBaseChangesetId;
        long mSourceChangesetId;

        MergeType mMergeType;
        MergeChange[] mRevisionMerges;
    }
}
