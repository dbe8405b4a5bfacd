/*
 * Tracks, for a merge, which file conflicts have been resolved and the result file for each, keyed
 * by mount and item id, along with which of those files the user supplied. A separate slot holds
 * the current conflict and is guarded by its own lock object, while the result map is guarded by
 * locking the map itself. This lets the two be updated independently from different threads.
 * GetTemporaryResultFiles returns only the result files not registered as user provided.
 */
using System.Collections.Generic;

using Codice.CM.Common.Mount;

namespace Codice.Client.BaseCommands.Merge
{
    public class MergeSolvedFileConflicts
    {
        /// <summary>
        /// Immutable identification of a conflict: its mount, its item id and a number.
        /// </summary>
        public class CurrentConflict
        {
            public readonly MountPointId MountId;
            public readonly long ItemId;
            public readonly int Num;

            public CurrentConflict(MountPointId mountId, long itemId, int num)
            {
                MountId = mountId;
                ItemId = itemId;
                Num = num;
            }
        }

        CurrentConflict mCurrentConflict;

        /// <summary>
        /// Yields false and a null out value until SetCurrentConflict stores a non-null conflict;
        /// passing null there clears it again.
        /// </summary>
        public bool TryGetCurrentConflict(out CurrentConflict currentConflict)
        {
            lock (mLock)
            {
                currentConflict = mCurrentConflict;
                return mCurrentConflict != null;
            }
        }

        public void SetCurrentConflict(CurrentConflict currentConflict)
        {
            lock (mLock)
            {
                mCurrentConflict = currentConflict;
            }
        }

        /// <summary>
        /// An unknown mount and a known mount without this item both count as unresolved.
        /// </summary>
        public bool IsResolved(MountPointId mountId, long itemId)
        {
            lock (mResultFilesByMountAndItemId)
            {
                Dictionary<long, string> resultFilesByItemId;

                if (!mResultFilesByMountAndItemId.TryGetValue(mountId, out resultFilesByItemId))
                    return false;

                return resultFilesByItemId.ContainsKey(itemId);
            }
        }

        /// <summary>
        /// Total number of resolved items summed over all mounts; for example, two items in one
        /// mount and one item in another give 3.
        /// </summary>
        public int GetCount()
        {
            int result = 0;
            foreach (MountPointId mountPointId in mResultFilesByMountAndItemId.Keys)
                result += mResultFilesByMountAndItemId[mountPointId].Count;

            return result;
        }

        public void AddResolveFile(MountPointId mountId, long itemId, string resultFile)
        {
            lock (mResultFilesByMountAndItemId)
            {
                AddResolveFileUnlocked(mountId, itemId, resultFile);
            }
        }

        /// <summary>
        /// The file is added to the map first, so a duplicate item throws before its path is marked
        /// as user provided.
        /// </summary>
        public void AddUserProvidedResultFile(MountPointId mountId, long itemId, string resultFile)
        {
            lock (mResultFilesByMountAndItemId)
            {
                AddResolveFileUnlocked(mountId, itemId, resultFile);
                mUserProvidedResultFiles.Add(resultFile);
            }
        }

        /// <summary>
        /// Sets resultFile to null for an unknown mount; TryGetValue does the same for an unknown
        /// item.
        /// </summary>
        internal bool TryGetResultFile(MountPointId mountId, long itemId, out string resultFile)
        {
            lock (mResultFilesByMountAndItemId)
            {
                Dictionary<long, string> resultFilesByItemId;

                if (!mResultFilesByMountAndItemId.TryGetValue(mountId, out resultFilesByItemId))
                {
                    resultFile = null;
                    return false;
                }

                return resultFilesByItemId.TryGetValue(itemId, out resultFile);
            }
        }

        /// <summary>
        /// Internal use only: use with caution.
        /// It's not a public API: could be removed at any time.
        /// </summary>
        public List<string> GetTemporaryResultFiles()
        {
            lock (mResultFilesByMountAndItemId)
            {
                List<string> resultFiles = new List<string>();
                foreach (Dictionary<long, string> resultFileByItemMappings in
                    mResultFilesByMountAndItemId.Values)
                {
                    foreach (string resultFile in resultFileByItemMappings.Values)
                    {
                        // Matching is by path string, so any result file sharing its path with a
                        // user-provided one is left out as well.
                        if (mUserProvidedResultFiles.Contains(resultFile))
                            continue;

                        resultFiles.Add(resultFile);
                    }
                }
                return resultFiles;
            }
        }

        /// <summary>
        /// Callers must hold the map lock. The inner map for a mount is created on first use, and
        /// Dictionary.Add throws ArgumentException if the item already has a result file in that
        /// mount.
        /// </summary>
        void AddResolveFileUnlocked(MountPointId mountId, long itemId, string resultFile)
        {
            Dictionary<long, string> resultFilesByItemId;

            if (!mResultFilesByMountAndItemId.TryGetValue(mountId, out resultFilesByItemId))
            {
                resultFilesByItemId = new Dictionary<long, string>();
                mResultFilesByMountAndItemId.Add(mountId, resultFilesByItemId);
            }

            resultFilesByItemId.Add(itemId, resultFile);
        }

        /// <summary>
        /// Guards only mCurrentConflict; the result map is locked on itself.
        /// </summary>
        readonly object mLock = new object();

        Dictionary<MountPointId, Dictionary<long, string>> mResultFilesByMountAndItemId =
            new Dictionary<MountPointId, Dictionary<long, string>>();
        HashSet<string> mUserProvidedResultFiles = new HashSet<string>();
    }
}
