/*
 * Initialize receives every changeset to pull at once, and PullFileChanges returns the blobs for
 * one changeset's changes. Dispose is declared directly rather than through IDisposable.
 */
using System.Collections.Generic;

using static Codice.Client.BaseCommands.Import.Commit;
using Codice.Foreign;

namespace Codice.Client.BaseCommands.Sync
{
    internal interface IDataPuller
    {
        void Initialize(List<ForeignChangeset> foreignCsetsToPull);

        List<PulledBlob> PullFileChanges(
            ForeignChangeset changeset,
            List<Change> changes);

        void Dispose();
    }
}
