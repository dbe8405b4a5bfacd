/*
 * Keeps merge progress in a dictionary keyed by mount point for as long as the instance lives, and
 * ignores every wkInfo argument. Saving, reading, cleaning and listing all use the same map, so
 * data saved through one call can be read through the others until CleanMount removes it.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Merge;

using Codice.Client.Commands.Merge;

namespace Codice.Client.BaseCommands
{
    internal class TmpMergeProgressDataStore : IStoreMergeProgress
    {
        public MergeProgressInfo ReadMergeProgress(
            WorkspaceInfo wkInfo, MountPoint mount)
        {
            MergeProgressInfo mergeProgressInfo;
            // Returns null when no progress was saved for this mount, or after CleanMount removed
            // it.
            if (mData.TryGetValue(mount, out mergeProgressInfo))
                return mergeProgressInfo;

            return null;
        }

        public void SaveMergeProgress(
            WorkspaceInfo wkInfo, MergeProgressInfo progress)
        {
            // Keyed by the mount stored inside the progress object, so a second save for the same
            // mount overwrites the first.
            mData[progress.Mount] = progress;
        }

        public void CleanMount(WorkspaceInfo wkInfo, MountPoint mount)
        {
            mData.Remove(mount);
        }

        public PendingMergeLink GetInProgressMergeLink(
            WorkspaceInfo wkInfo, MountPoint mount)
        {
            MergeProgressInfo mergeProgressInfo;
            if (mData.TryGetValue(mount, out mergeProgressInfo))
                return mergeProgressInfo.MergeLink;

            return null;
        }

        public IDictionary<MountPoint, PendingMergeLink> GetInProgressMergeLinks(
            WorkspaceInfo wkInfo)
        {
            Dictionary<MountPoint, PendingMergeLink> allInProgressMerges =
                new Dictionary<MountPoint, PendingMergeLink>();

            foreach (MergeProgressInfo mergeProgressInfo in
                mData.Values)
            {
                // Entries without a mount or merge link are left out of the result rather than
                // added with null values.
                if (mergeProgressInfo == null ||
                    mergeProgressInfo.Mount == null ||
                    mergeProgressInfo.MergeLink == null)
                    continue;

                allInProgressMerges[mergeProgressInfo.Mount]
                    = mergeProgressInfo.MergeLink;
            }

            return allInProgressMerges;
        }

        Dictionary<MountPoint, MergeProgressInfo> mData =
            new Dictionary<MountPoint, MergeProgressInfo>();
    }
}
