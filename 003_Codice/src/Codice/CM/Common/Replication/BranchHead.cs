/*
 * Serializable pair naming a branch GUID and the GUID of a changeset.
 */
using System;

namespace Codice.CM.Common.Replication
{
    [Serializable]
    public class BranchHead
    {
        public Guid Branch;
        public Guid Changeset;
    }
}
