/*
 * Response that carries sync information for existing branches and for new branches with their
 * changesets.
 */
using System;
using System.Collections.Generic;

namespace Codice.CM.Common.Replication
{
    [Serializable]
    public class SyncNewObjectsInfoResponse
    {
        public IList<SyncBranchInfo> Branches;
        public IList<NewSyncBranchInfo> NewBranches;
    }
}
