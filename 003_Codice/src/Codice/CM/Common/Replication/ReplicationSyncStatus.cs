/*
 * Sync status for one source. Each pending branch lists the GUIDs of changesets incoming to it and
 * outgoing from it.
 */
using System;
using System.Collections.Generic;

namespace Codice.CM.Common.Replication
{
    [Serializable]
    public class ReplicationSyncStatus
    {
        public ReplicationSourceInfo Source;
        public IList<PendingBranch> Branches;
    }

    [Serializable]
    public class PendingBranch
    {
        public SyncBranchInfo Branch;
        public IList<Guid> IncommingChangesets;
        public IList<Guid> OutgoingChangesets;
    }
}
