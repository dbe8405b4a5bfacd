/*
 * Serializable bundle of a branch's changesets, the merge links among them and a parent changeset.
 */
using System;

namespace Codice.CM.Common.Replication
{
    [Serializable]
    public class ReplicatedBranchChangesets
    {
        public ReplicatedChangesetInfo[] ChangesetsOnBranch;
        public MergeLink[] MergeLinks;
        public ReplicatedChangesetInfo ParentChangeset;
    }
}
