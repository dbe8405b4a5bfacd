/*
 * Changeset info extended with the GUID of the parent changeset.
 */
using System;

namespace Codice.CM.Common.Replication
{
    [Serializable]
    public class ReplicatedChangesetInfo : ChangesetInfo
    {
        public Guid ParentGUID;
    }
}
