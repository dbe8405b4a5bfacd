/*
 * Models a merge link between two changesets in the branch explorer, with one builder for each
 * kind of link. BuildInProgressMergeLink makes a pending link with a fresh guid. BuildMergeLink
 * makes a completed link whose remote flag comes from its two changesets. BuildIntervalMergeLink
 * makes a link that also carries the merged changeset range and a remote flag given by the caller.
 * LinkSerializationBuilder fills an existing link in two steps: first type and pending state, then
 * references.
 */
using System;

using Codice.CM.Common;

namespace Codice.Client.BaseCommands.BranchExplorer
{
    public class BrExLink : BrExObject
    {
        public MergeType MergeType { get { return mMergeType; } }
        public BrExChangesetInterval MergeInterval { get { return mMergeInterval; } }
        public bool Pending { get { return mPending; } }

        public BrExChangeset SourceChangeset { get { return mSourceChangeset; } }
        public BrExChangeset DestinationChangeset { get { return mDestinationChangeset; } }

        /// <summary>
        /// Generates a new guid on every call and sets Pending; the remote flag is not assigned
        /// here.
        /// </summary>
        internal static BrExLink BuildInProgressMergeLink(
            RepositoryInfo repInfo,
            BrExChangeset srcCset,
            BrExChangeset dstCset,
            BrExChangesetInterval interval,
            MergeType mergeType)
        {
            BrExLink result = new BrExLink();

            result.mSourceRepInfo = repInfo;
            result.mGuid = Guid.NewGuid();

            result.mSourceChangeset = srcCset;
            result.mDestinationChangeset = dstCset;

            result.mMergeInterval = interval;
            result.mMergeType = mergeType;
            result.mPending = true;

            return result;
        }

        internal static BrExLink BuildMergeLink(
            RepositoryInfo repInfo,
            Guid guid,
            BrExChangeset srcCset,
            BrExChangeset dstCset,
            MergeType mergeType)
        {
            BrExLink result = new BrExLink();

            result.mSourceRepInfo = repInfo;
            result.mGuid = guid;

            result.mSourceChangeset = srcCset;
            result.mDestinationChangeset = dstCset;
            result.mMergeType = mergeType;

            // A link counts as remote when either end is remote; both changesets are read here, so
            // both must be non-null.
            result.mIsRemote =
                (result.SourceChangeset.IsRemote || result.DestinationChangeset.IsRemote);

            return result;
        }

        /// <summary>
        /// Takes the remote flag from the caller instead of deriving it from the changesets, and
        /// leaves Pending false.
        /// </summary>
        internal static BrExLink BuildIntervalMergeLink(
            RepositoryInfo repInfo,
            Guid guid,
            BrExChangeset srcCset,
            BrExChangeset dstCset,
            bool bIsRemote,
            BrExChangesetInterval interval,
            MergeType mergeType)
        {
            BrExLink result = new BrExLink();

            result.mSourceRepInfo = repInfo;
            result.mGuid = guid;

            result.mSourceChangeset = srcCset;
            result.mDestinationChangeset = dstCset;
            result.mIsRemote = bIsRemote;

            result.mMergeInterval = interval;
            result.mMergeType = mergeType;

            return result;
        }

        MergeType mMergeType;

        BrExChangesetInterval mMergeInterval;
        bool mPending;

        BrExChangeset mSourceChangeset;
        BrExChangeset mDestinationChangeset;

        /// <summary>
        /// Protected, so derived link types can still be constructed while other code goes through
        /// the builders.
        /// </summary>
        protected BrExLink() { }

        internal static class LinkSerializationBuilder
        {
            /// <summary>
            /// Used together with FillReferences to populate a link created elsewhere; neither
            /// method touches the guid, id or remote flag.
            /// </summary>
            internal static void FillTypeAndPending(
                BrExLink link, MergeType mergeType, bool pending)
            {
                link.mMergeType = mergeType;
                link.mPending = pending;
            }

            internal static void FillReferences(
                BrExLink link,
                BrExChangeset srcCset,
                BrExChangeset dstCset,
                BrExChangesetInterval mergeInterval)
            {
                link.mSourceChangeset = srcCset;
                link.mDestinationChangeset = dstCset;
                link.mMergeInterval = mergeInterval;
            }
        }

        public static class Testing
        {
            public static BrExLink CreateBrExLink(
                RepositoryInfo repInfo,
                long nextId,
                BrExChangeset csetSrc,
                BrExChangeset csetDst,
                bool bIsRemote,
                bool bPending,
                MergeType mergeType,
                BrExChangesetInterval interval)
            {
                // Sets every field directly, including a new guid, so tests can build any mix of
                // pending, remote and merge type.
                BrExLink link = new BrExLink();
                link.mSourceRepInfo = repInfo;
                link.mId = nextId;
                link.mGuid = Guid.NewGuid();
                link.mSourceChangeset = csetSrc;
                link.mDestinationChangeset = csetDst;
                link.mIsRemote = bIsRemote;
                link.mPending = bPending;
                link.mMergeType = mergeType;
                link.mMergeInterval = interval;

                return link;
            }
        }
    }
}
