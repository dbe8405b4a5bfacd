/*
 * Holds the inputs of one checkin as public fields for callers to fill before the checkin runs.
 * BrId is read from Branch and gives -1 when no branch is set, which matches the -1 default of
 * ParentChangesetId.
 */
using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Tree;
using Codice.Client.Commands.Tree;

namespace Codice.Client.Commands.CheckIn
{
    public class CheckinOperationData
    {
        public WorkspaceInfo WkInfo;
        public MountPointWithPath Mount;
        public RepositoryInfo RepInfo;
        public BranchInfo Branch;
        public long BrId { get { return Branch != null ? Branch.Id : -1; } }
        public long ParentChangesetId = -1;
        public ulong UtcTimeTicks = 0;

        public TreeChangedNode ChangedTree;
        public string Comment;

        public bool bIsFullWorkspaceCheckin;
        public string WorkspaceBasePath;

        public PendingMergeLink[] PendingMergeLinks;
    }

    /// <summary>
    /// Adds client-side flags and the local file time to the shared per-item checkin data.
    /// </summary>
    public class ClientCheckinItemData : CheckinItemData
    {
        public bool bFile;
        public bool bLink;
        public ulong UtcLocalFileTimeTicks;
        public bool bIsTrasnsformedMissingParent = false;
    }
}
