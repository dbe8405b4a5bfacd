/*
 * Answers which foreign commits are already synchronized, using the changeset mappings held in
 * SyncStorage. Exists checks a single commit, while GetLatestSynchronized hands out the reversed
 * mapping list in consecutive batches, consuming what it returns.
 */
using System;
using System.Collections.Generic;

using Codice.Client.BaseCommands.Sync.Storage;
using Codice.Foreign;

namespace Codice.Client.BaseCommands.Sync
{
    /// <summary>
    /// Implementation of foreign IForeignChangesetProvider for P4.
    /// </summary>
    internal class ForeignChangesetProvider : IForeignChangesetProvider
    {
        internal ForeignChangesetProvider(SyncStorage storage)
        {
            mSyncStorage = storage;
        }

        public bool Exists(string commit)
        {
            // A mapping of -1 means the commit has no Plastic changeset recorded.
            return (mSyncStorage.GetChangesetMapping(commit) != -1L);
        }

        public List<string> GetLatestSynchronized(int count)
        {
            // The list is loaded and reversed on the first call only; later calls keep consuming
            // the same cached list.
            if (mAllChangesetMappings == null)
            {
                mAllChangesetMappings = mSyncStorage.GetAllSortedChangesetMappings();
                mAllChangesetMappings.Reverse();
            }

            // Clamps to what remains: with 3 entries left and count 10, three are returned and the
            // list empties, so later calls return empty lists.
            if (count >= mAllChangesetMappings.Count)
                count = mAllChangesetMappings.Count;

            var resultChangesetMappings =
                new List<string>(mAllChangesetMappings.GetRange(0, count));
            // Removing the returned range is what makes the next call continue where this one
            // stopped.
            mAllChangesetMappings.RemoveRange(0, count);

            return resultChangesetMappings;
        }

        List<string> mAllChangesetMappings;

        SyncStorage mSyncStorage;
    }
}
