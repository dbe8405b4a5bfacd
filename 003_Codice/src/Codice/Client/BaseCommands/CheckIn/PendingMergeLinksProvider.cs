/*
 * Caches the pending merge links the server reports for a workspace's check-in, keyed by mount
 * point. The links are fetched once, when Build runs. Later queries read only this cache, and a
 * null map from the service is treated as no pending merges.
 */
using System.Collections.Generic;

using Codice.Client.Commands;
using Codice.CM.Common;
using Codice.Client.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Mount;
using Codice.Utils;

namespace Codice.Client.BaseCommands.CheckIn
{
    internal class PendingMergeLinksProvider : IPendingMergeLinksProvider
    {
        internal static PendingMergeLinksProvider Build(WorkspaceInfo wkInfo)
        {
            return new PendingMergeLinksProvider(BuildPendingMergeLinksCache(wkInfo));
        }

        public bool ArePendingMerges()
        {
            return mMergesByMount != null && (mMergesByMount.Count > 0);
        }

        /// <summary>
        /// Lookup relies on the MountPoint key's own equality.
        /// </summary>
        public bool HasPendingMerges(MountPoint mount)
        {
            if (mMergesByMount == null)
                return false;

            return mMergesByMount.ContainsKey(mount);
        }

        /// <summary>
        /// Returns a new array built from the cached list, so changing it does not alter the cache.
        /// An unknown mount or a null cache gives an empty array.
        /// </summary>
        public PendingMergeLink[] GetPendingMerges(MountPoint mount) 
        {
            if (mMergesByMount == null)
                return new PendingMergeLink[0];

            IList<PendingMergeLink> result;
            if (!mMergesByMount.TryGetValue(mount, out result))
                return new PendingMergeLink[0];

            return new List<PendingMergeLink>(result).ToArray();
        }

        PendingMergeLinksProvider(
            IDictionary<MountPoint, IList<PendingMergeLink>> mergesByMount)
        {
            mMergesByMount = mergesByMount;
        }

        static IDictionary<MountPoint, IList<PendingMergeLink>> BuildPendingMergeLinksCache(
            WorkspaceInfo wkInfo)
        {
            IOperationsHandler operationsService = CmConnection.Get().GetOperationsHandler();

            return operationsService.GetPendingMergesToCheckin(wkInfo);
        }

        IDictionary<MountPoint, IList<PendingMergeLink>> mMergesByMount;
    }
}
