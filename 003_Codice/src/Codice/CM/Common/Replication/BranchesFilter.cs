/*
 * Serializable filter holding lists of branch GUIDs to include and to exclude.
 */
using System;
using System.Collections.Generic;

namespace Codice.CM.Common.Replication
{
    [Serializable]
    public class BranchesFilter
    {
        public IList<Guid> IncludedBranches;
        public IList<Guid> ExcludedBranches;
    }
}
