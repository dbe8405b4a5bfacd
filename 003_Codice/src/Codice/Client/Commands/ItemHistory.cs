/*
 * Result of an item history query: the revision list, branches keyed by a long id, and the
 * repository spec. Setters are private, but the collections themselves can still be changed.
 */
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.Client.Commands
{
    public class ItemHistory
    {
        public List<HistoryRevision> Revisions { get; private set; }
        public Dictionary<long, HistoryBranch> Branches { get; private set; }
        public RepositorySpec RepSpec { get; private set; }

        public ItemHistory(
            List<HistoryRevision> revisions,
            Dictionary<long, HistoryBranch> branches,
            RepositorySpec repSpec)
        {
            Revisions = revisions;
            Branches = branches;
            RepSpec = repSpec;
        }
    }
}
