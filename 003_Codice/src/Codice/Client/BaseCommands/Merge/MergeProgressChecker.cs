/*
 * Tells whether a directory conflict, difference or file conflict is already recorded as handled
 * for a mount. It reads each mount's progress record from the IStoreMergeProgress store once and
 * keeps it per mount point for later queries. Directory conflicts are matched by a text code built
 * from the conflict name and its source and destination item ids. Differences are matched by item
 * id, and file conflicts by the item id of their source. A missing record, or a missing list
 * inside it, always answers false.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Mount;
using Codice.Client.Commands.Merge;

namespace Codice.Client.BaseCommands.Merge
{
    public class MergeProgressChecker
    {
        public MergeProgressChecker(WorkspaceInfo wkInfo, IStoreMergeProgress dataStore)
        {
            mWkInfo = wkInfo;
            mDataStore = dataStore;
            // Starts empty and fills lazily in LoadMergeProgress; once a mount is read, this
            // instance never sees later saves to the store for that mount.
            mProgress = new Dictionary<MountPoint, MergeProgressInfo>();
        }

        public bool Contains(MountPoint mount, DirectoryConflict directoryConflict)
        {
            MergeProgressInfo progressInfo = LoadMergeProgress(mount);
            return MergeProgressContains.DirectoryConflict(progressInfo, directoryConflict);
        }

        public bool Contains(MountPoint mount, Difference difference)
        {
            MergeProgressInfo progressInfo = LoadMergeProgress(mount);
            return MergeProgressContains.Difference(progressInfo, difference);
        }

        public bool Contains(MountPoint mount, FileConflict fileConflict)
        {
            MergeProgressInfo progressInfo = LoadMergeProgress(mount);
            return MergeProgressContains.FileConflict(progressInfo, fileConflict);
        }

        MergeProgressInfo LoadMergeProgress(MountPoint mount)
        {
            MergeProgressInfo progress;
            // A null read is cached as well, because TryGetValue finds the key with a null value,
            // so the store is asked at most once per mount.
            if (mProgress.TryGetValue(mount, out progress))
                return progress;

            progress = mDataStore.ReadMergeProgress(mWkInfo, mount);
            mProgress[mount] = progress;
            return progress;
        }

        Dictionary<MountPoint, MergeProgressInfo> mProgress;
        WorkspaceInfo mWkInfo;
        IStoreMergeProgress mDataStore;
    }

    static class MergeProgressContains
    {
        internal static bool DirectoryConflict(MergeProgressInfo progress, DirectoryConflict conflict)
        {
            // No record means nothing was handled yet for the mount, so every query answers false.
            if (progress == null)
                return false;

            if (progress.DirectoryConflictCodes == null)
                return false;

            return progress.DirectoryConflictCodes.Contains(PersistentDirectoryCode.Get(conflict));
        }

        internal static bool Difference(MergeProgressInfo progress, Difference difference)
        {
            if (progress == null)
                return false;

            if (progress.DiffItemIds == null)
                return false;

            return progress.DiffItemIds.Contains(difference.ItemId);
        }

        internal static bool FileConflict(MergeProgressInfo progress, FileConflict conflict)
        {
            if (progress == null)
                return false;

            if (progress.FileConflictItemIds == null)
                return false;

            return progress.FileConflictItemIds.Contains(conflict.Src.ItemId);
        }
    }

    static class PersistentDirectoryCode
    {
        internal static string Get(DirectoryConflict conflict)
        {
            // This code must be built the same way when saving and when looking up. For source
            // item 12 and destination item 34, the text ends in " 12 34" after the unlocalized
            // conflict name.
            return string.Format(
                "{0} {1} {2}",
                conflict.GetUnlocalizedName(),
                conflict.GetSrcItemId(),
                conflict.GetDstItemId());
        }
    }
}
