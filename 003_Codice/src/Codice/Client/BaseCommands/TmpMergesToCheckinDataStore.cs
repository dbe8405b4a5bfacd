/*
 * Keeps the pending merge links to check in as an in-memory list per mount point and ignores every
 * wkInfo argument. AddMerge and the per-mount GetMerges are explicit interface implementations, so
 * they can only be called through IStoreMergeLinksToCheckin.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Merge;

using Codice.Client.Commands.Merge;

namespace Codice.Client.BaseCommands
{
    internal class TmpMergesToCheckinDataStore : IStoreMergeLinksToCheckin
    {
        void IStoreMergeLinksToCheckin.AddMerge(
            WorkspaceInfo wkInfo, MountPoint mount, PendingMergeLink merge)
        {
            IList<PendingMergeLink> merges;

            // The list for a mount is created on its first merge.
            if (!mData.TryGetValue(mount, out merges))
            {
                merges = new List<PendingMergeLink>();
                mData.Add(mount, merges);
            }

            // Contains uses Equals, so adding an equal link twice keeps a single entry.
            if (merges.Contains(merge))
                return;

            merges.Add(merge);
        }

        List<PendingMergeLink> IStoreMergeLinksToCheckin.GetMerges(
            WorkspaceInfo wkInfo, MountPoint mount)
        {
            IList<PendingMergeLink> merges;

            // A mount with no merges yields null, not an empty list.
            if (!mData.TryGetValue(mount, out merges))
                return null;

            // Returns a copy, so the caller can change it without changing the stored list.
            return new List<PendingMergeLink>(merges);
        }

        public void CleanMount(WorkspaceInfo wkInfo, MountPoint mount)
        {
            mData.Remove(mount);
        }

        public void CleanAll(WorkspaceInfo wkInfo)
        {
            mData.Clear();
        }

        public IDictionary<MountPoint, IList<PendingMergeLink>> GetMerges(
            WorkspaceInfo wkInfo)
        {
            // Copies only the dictionary: the per-mount lists inside it are the same instances
            // that AddMerge keeps adding to.
            return new Dictionary<MountPoint, IList<PendingMergeLink>>(mData);
        }

        Dictionary<MountPoint, IList<PendingMergeLink>> mData =
            new Dictionary<MountPoint, IList<PendingMergeLink>>();
    }
}
