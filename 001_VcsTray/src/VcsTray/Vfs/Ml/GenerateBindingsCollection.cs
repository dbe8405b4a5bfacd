/*
 * Turns a repository's ordered list of item access records into binding pairs. Each record is
 * paired with the record just before it. The pair is kept only when the two records name different
 * items and the later access happened no more than the given time after the earlier one.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.LogWrapper;

using VcsTray.Vfs.Writable;
using ItemAccess = VcsTray.Vfs.Writable.RecordItemAccess.ItemAccess;

namespace VcsTray.Vfs.Ml
{
    internal static class GenerateBindingsCollection
    {
        internal static BindedItemsCollection ForRepository(
            List<ItemAccess> records,
            TimeSpan maxTimeToCorrelateFileAccesses)
        {
            mLog.DebugFormat("About to generate bindings from {0} records...", records.Count);

            BindedItemsCollection result = BindedItemsCollection.BuildEmpty();

            int leftIndex = 0;
            // leftIndex trails i by one, so left is always records[i - 1].
            for (int i = 1; i < records.Count; i++)
            {
                ItemAccess right = records[i];
                ItemAccess left = records[leftIndex++];

                if (AreItemAccessesEqual(left, right))
                    continue;

                // With a five-second window, accesses at 0 s and 3 s give a pair, but accesses at
                // 0 s and 7 s do not. A later record with an earlier time is skipped.
                if (right.AccessTime < left.AccessTime)
                    continue;

                if (right.AccessTime - left.AccessTime > maxTimeToCorrelateFileAccesses)
                    continue;

                result.Add(
                    left.RepId,
                    left.Server,
                    (uint)left.ItemId,
                    right.RepId,
                    right.Server,
                    (uint)right.ItemId);
            }

            return result;
        }

        /// <summary>
        /// Server names are compared ignoring case.
        /// </summary>
        internal static bool AreItemAccessesEqual(ItemAccess l, ItemAccess r)
        {
            return l.ItemId == r.ItemId
                && l.RepId.Equals(r.RepId)
                && string.Equals(l.Server, r.Server, StringComparison.OrdinalIgnoreCase);
        }

        static readonly ILog mLog = LogManager.GetLogger("PredictiveDownloadGenerateBindingsCollection");
    }
}
