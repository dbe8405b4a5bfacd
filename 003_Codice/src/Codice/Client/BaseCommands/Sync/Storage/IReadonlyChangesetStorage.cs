/*
 * Read-only lookups between changeset ids and foreign revision strings, plus the list of every
 * mapped changeset id.
 */
using System.Collections.Generic;

namespace Codice.Client.BaseCommands.Sync.Storage
{
    public interface IReadonlyChangesetStorage
    {
        string GetForeignRevision(long csetId);

        List<long> GetAllChangesetIdsMapped();

        long GetChangesetId(string rev);
    }
}
