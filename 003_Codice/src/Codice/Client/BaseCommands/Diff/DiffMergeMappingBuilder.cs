/*
 * Creates the DiffMergeMapping for a diff between two changesets of a repository, with a resolver
 * that fetches revision data through an IItemHandler. Build reads the destination changeset to
 * learn two things: whether the diff is a single changeset against its parent, and which branch to
 * query. The nested resolver caches the revisions it resolves, so later single lookups need no
 * call. It also builds, once, the set of items that have revisions on that branch.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.Client.Common;
using Codice.CM.Interfaces;
using Codice.LogWrapper;

namespace Codice.Client.BaseCommands.Diff
{
    internal static class DiffMergeMappingBuilder
    {
        /// <summary>
        /// No merges gives an empty mapping without contacting the server. Example: dst 15 with
        /// parent 14 and src 14 is a changeset diff, while src 10 is not.
        /// </summary>
        internal static DiffMergeMapping Build(RepId repId, long src, long dst, RevisionMerge[] revisionMerges,
            IItemHandler itemHandler)
        {
            if (revisionMerges == null || revisionMerges.Length == 0)
                return new DiffMergeMapping();

            ChangesetInfo dstChangesetInfo = itemHandler.GetChangesetInfo(repId, dst);

            bool isChangesetDiff = dstChangesetInfo.ParentId == src;

            return new DiffMergeMapping(revisionMerges,
                new DiffMappingResolver(repId,
                    dstChangesetInfo.BranchId,
                    itemHandler), isChangesetDiff);
        }

        /// <summary>
        /// Answers the mapping's questions for one repository and the destination changeset's
        /// branch.
        /// </summary>
        class DiffMappingResolver : DiffMergeMapping.IRevisionResolver
        {
            internal DiffMappingResolver(RepId repId, long branchId, IItemHandler itemHandler)
            {
                mRepId = repId;
                mTargetBranchId = branchId;
                mItemHandler = itemHandler;
            }

            /// <summary>
            /// Every non-null revision returned is kept by id for GetResolvedRevision. A
            /// not-supported-method error makes this return null, which leaves the mapping with no
            /// merge info. Any other exception is rethrown.
            /// </summary>
            public List<RevisionInfo> ResolveRevisions(List<long> revIds)
            {
                try
                {
                    List<RevisionInfo> revisions = mItemHandler.GetRevisionsInfo(mRepId,
                        revIds);

                    foreach (var revision in revisions)
                    {
                        if (revision == null)
                            continue;

                        mRevisionsCache[revision.Id] = revision;
                    }

                    return revisions;
                }
                catch (Exception ex)
                {
                    if (NotSupportedMethod.IsNotSupportedMethodError(ex))
                    {
                        mLog.Error("The server version is not compatible. Revision merges won't be processed.");
                        return null;
                    }

                    throw;
                }
            }

            /// <summary>
            /// Only returns revisions stored by an earlier ResolveRevisions call, and null
            /// otherwise.
            /// </summary>
            public RevisionInfo GetResolvedRevision(long revId)
            {
                RevisionInfo revInfo;
                if (!mRevisionsCache.TryGetValue(revId, out revInfo))
                    return null;

                return revInfo;
            }

            public bool ContainsRevisionsOnBranch(long itemId)
            {
                InitializeItemsInBranch();
                return mItemsInBranchCache.ContainsKey(itemId);
            }

            /// <summary>
            /// Runs the query once: revisions on the target branch whose type is not 0, recording
            /// their item ids. An empty or non-list result leaves the set empty but non-null, so
            /// the query is not repeated.
            /// </summary>
            void InitializeItemsInBranch()
            {
                if (mItemsInBranchCache != null)
                    return;

                mItemsInBranchCache = new Dictionary<long, object>();

                Predicate branchPredicate = new Predicate("=", mTargetBranchId);
                branchPredicate.FieldType = EnumQueryAttributeType.RevisionBranch;
                branchPredicate.FieldName = "branch";

                Predicate typePredicate = new Predicate("!=", 0);
                typePredicate.FieldType = EnumQueryAttributeType.RevisionType;
                typePredicate.FieldName = "type";

                Condition conditions = new Condition();
                conditions.Conditions.Add(branchPredicate);
                conditions.Operators.Add("AND");
                conditions.Conditions.Add(typePredicate);

                Query query = new Query();
                query.ObjectType = EnumQueryObjectType.Revision;
                query.Conditions = conditions;

                var revInfos = mItemHandler.ExecuteSimpleQuery(mRepId, query)
                    as List<RevisionInfo>;

                if (revInfos == null || revInfos.Count == 0)
                    return;

                foreach (RevisionInfo revInfo in revInfos)
                {
                    mItemsInBranchCache[revInfo.ItemId] = null;
                }
            }

            /// <summary>
            /// Used as a set of item ids. It is null until the first ContainsRevisionsOnBranch
            /// call.
            /// </summary>
            Dictionary<long, object> mItemsInBranchCache;

            readonly RepId mRepId;
            readonly long mTargetBranchId;
            readonly IItemHandler mItemHandler;

            Dictionary<long, RevisionInfo> mRevisionsCache = new Dictionary<long, RevisionInfo>();

            private static readonly ILog mLog = LogManager.GetLogger("Diff");
        }
    }
}
