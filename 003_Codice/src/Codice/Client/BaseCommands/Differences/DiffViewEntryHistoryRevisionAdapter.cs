/*
 * Builds a changed DiffViewEntry between two history revisions of a single item, mounted at the
 * workspace root of the given repository. With no left revision, the parent of the right revision
 * is fetched from the server and used as the base. Purged flags from the history data are then
 * copied onto each side.
 */
using Codice.CM.Common;
using Codice.CM.Common.Mount;

using Codice.Client.Common;
using Codice.CM.Common.Tree;

namespace Codice.Client.BaseCommands.Differences
{
    public class DiffViewEntryHistoryRevisionAdapter
    {
        public DiffViewEntryHistoryRevisionAdapter(BranchResolver brResolver)
        {
            mBuilder = new DiffViewEntryBuilder(brResolver);
        }

        public DiffViewEntry Adapt(
            HistoryRevision leftRevision,
            HistoryRevision rightRevision,
            RepositorySpec repSpec,
            string cmPath,
            long itemId)
        {
            // The right revision is required. A null left revision makes GetParentRev supply the
            // base, which may itself be null when there is no parent.
            DiffViewEntry result = mBuilder.CreateChangedReviewEntry(
                new MountPoint(MountPointId.WORKSPACE_ROOT, repSpec),
                BuildRevisionInfo(rightRevision, itemId),
                leftRevision == null ?
                    GetParentRev(rightRevision, repSpec) :
                    BuildRevisionInfo(leftRevision, itemId),
                cmPath,
                rightRevision.Type,
                false);

            // The left side is marked not purged whenever leftRevision is null, even when a parent
            // revision was fetched, because no history availability is known for that parent.
            if (result.Left != null)
            {
                result.Left.bIsPurged = leftRevision != null ?
                    leftRevision.DataStatus == HistoryRevision.DataAvailability.Purged : false;
            }

            if (result.Right != null)
            {
                result.Right.bIsPurged = rightRevision != null ?
                    rightRevision.DataStatus == HistoryRevision.DataAvailability.Purged : false;
            }

            return result;
        }

        /// <summary>
        /// Copies the history revision's fields into a RevisionInfo. ItemId is taken from the
        /// argument, not from the revision.
        /// </summary>
        public static RevisionInfo BuildRevisionInfo(
            HistoryRevision revision, long itemId)
        {
            return new RevisionInfo()
            {
                Id = revision.Id,
                ItemId = itemId,
                Type = revision.Type,
                UtcTimeStamp = revision.UtcTimeStamp,
                Owner = revision.Owner,
                Size = revision.Size,
                RepId = revision.RepId,
                ParentId = revision.ParentRevisionId,
                Hash = revision.Hash,
                GUID = revision.GUID,
                BranchId = revision.BranchId,
                Changeset = revision.ChangeSet,
                Comment = revision.Comment
            };
        }

        /// <summary>
        /// Returns null when there is no revision or its ParentRevisionId is -1, which leaves the
        /// left side without a revision. Otherwise it resolves the server for the repository and
        /// asks that server's item handler for the parent.
        /// </summary>
        RevisionInfo GetParentRev(HistoryRevision revInfo, RepositorySpec repSpec)
        {
            if (revInfo == null || revInfo.ParentRevisionId == -1)
                return null;

            RepositoryInfo repInfo = RepositorySpecResolverProvider.Get().GetRepInfo(repSpec);

            RevisionInfo parentRevInfo = CmConnection.Get().GetItemHandler(repInfo.Server).
                GetRevisionInfo(revInfo.RepId, revInfo.ParentRevisionId);

            if (parentRevInfo != null)
                return parentRevInfo;

            // A parent id that the server cannot resolve is an error, not an empty left side.
            throw new CmClientException("PARENT_REVISION_NOT_FOUND",
                revInfo.ParentRevisionId, repInfo.GetRepSpec().ToDisplayString());
        }

        readonly DiffViewEntryBuilder mBuilder;
    }
}
