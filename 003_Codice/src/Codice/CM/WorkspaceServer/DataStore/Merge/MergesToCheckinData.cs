/*
 * Holds pending merge links per mount point in memory, without duplicates within a mount, as the
 * working set that MergesToCheckinDataStore reads from disk and writes back.
 */
using System.Collections.Generic;

using Codice.CM.Common.Merge;
using Codice.CM.Common.Mount;

namespace Codice.CM.WorkspaceServer.DataStore.Merge
{
    public class MergesToCheckinData
    {
        public void AddMerge(MountPoint mount, PendingMergeLink pendingMerge)
        {
            IList<PendingMergeLink> merges;
            if (!mMerges.TryGetValue(mount, out merges))
            {
                merges = new List<PendingMergeLink>();
                mMerges.Add(mount, merges);
            }

            // Contains uses PendingMergeLink equality, so adding an equal link twice keeps only
            // one.
            if (merges.Contains(pendingMerge))
                return;

            merges.Add(pendingMerge);
        }

        public List<PendingMergeLink> GetMerges(MountPoint mount)
        {
            IList<PendingMergeLink> result;
            if (!mMerges.TryGetValue(mount, out result))
                return null;

            // Returns a copy so callers can change it without touching stored state; null means
            // the mount has no entry.
            return new List<PendingMergeLink>(result);
        }

        internal void RemoveMountMerges(MountPoint mount)
        {
            mMerges.Remove(mount);
        }

        /// <summary>
        /// Matches mounts by Id and removes the listed links, but leaves a mount's emptied list in
        /// place, so GetMountPoints still returns that mount.
        /// </summary>
        internal void RemoveMerges(
            Dictionary<MountPointId, List<PendingMergeLink>> mergesToClean)
        {
            foreach (KeyValuePair<MountPoint, IList<PendingMergeLink>> entryToClean in mMerges)
            {
                List<PendingMergeLink> mergesToCleanInMount;
                if (!mergesToClean.TryGetValue(entryToClean.Key.Id, out mergesToCleanInMount))
                    continue;

                for (int i = entryToClean.Value.Count - 1; i >= 0; i--)
                {
                    if (!mergesToCleanInMount.Contains(entryToClean.Value[i]))
                        continue;

                    entryToClean.Value.RemoveAt(i);
                }
            }
        }

        internal Dictionary<MountPoint, IList<PendingMergeLink>> GetAllMerges()
        {
            // Copies only the dictionary; the lists inside are the stored ones.
            return new Dictionary<MountPoint, IList<PendingMergeLink>>(mMerges);
        }

        internal ICollection<MountPoint> GetMountPoints()
        {
            List<MountPoint> result = new List<MountPoint>();
            result.AddRange(mMerges.Keys);
            return result;
        }

        Dictionary<MountPoint, IList<PendingMergeLink>> mMerges =
            new Dictionary<MountPoint, IList<PendingMergeLink>>();
    }
}
