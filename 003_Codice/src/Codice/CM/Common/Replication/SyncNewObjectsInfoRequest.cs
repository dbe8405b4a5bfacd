/*
 * Request naming the existing and the new branch GUIDs whose sync information is wanted.
 */
using System;
using System.Collections.Generic;

namespace Codice.CM.Common.Replication
{
    [Serializable]
    public class SyncNewObjectsInfoRequest
    {
        public IList<Guid> Branches;
        public IList<Guid> NewBranches;
    }
}
