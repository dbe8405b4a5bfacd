/*
 * Serializable pairing of a branch GUID with a list of changeset GUIDs.
 */
using System;
using System.Collections.Generic;

namespace Codice.CM.Common.Replication
{
    [Serializable]
    public class BranchCandidates
    {
        public Guid Branch;
        public IList<Guid> Changesets;
    }
}
