/*
 * Fetches from the server the merge links starting at the earliest UTC timestamp among the given
 * changesets, so the merges into and among them can be resolved. An empty list returns an empty
 * result without a server call.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Interfaces;
using Codice.Client.Common;

namespace Codice.Client.BaseCommands.Sync
{
    internal static class MergeListRetriever
    {
        internal static IList<MergeLink> GetMergeList(
            RepositoryInfo repInfo,
            IList<ChangesetInfo> changesets)
        {
            if (changesets.Count == 0)
                return new List<MergeLink>();

            // Starting at `DateTime.MaxValue` means any changeset's timestamp replaces it. The
            // loop keeps the minimum.
            DateTime firstDateTime = DateTime.MaxValue;

            foreach (ChangesetInfo csetInfo in changesets)
            {
                if (csetInfo.UtcTimeStamp >= firstDateTime)
                {
                    continue;
                }

                firstDateTime = csetInfo.UtcTimeStamp;
            }

            IItemHandler itemHandler = CmConnection.Get().GetItemHandler(repInfo.Server);

            return itemHandler.GetMergeLinks(repInfo.Id, (ulong)firstDateTime.Ticks);
        }
    }
}
