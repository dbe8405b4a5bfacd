/*
 * Serializable pairing of a sync branch description with its changeset GUIDs.
 */
using System;
using System.Collections.Generic;

namespace Codice.CM.Common.Replication
{
    [Serializable]
    public class NewSyncBranchInfo
    {
        public SyncBranchInfo Branch;
        public IList<Guid> Changesets;
    }
}
