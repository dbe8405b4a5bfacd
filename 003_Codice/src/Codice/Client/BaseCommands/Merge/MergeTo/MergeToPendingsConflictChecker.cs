/*
 * Throws when a merge-to still has unresolved conflicts, checking each writable xlink in the
 * solved conflicts before the mount that contains it. At each mount, unsolved directory conflicts
 * are checked before file conflicts. A file conflict is pending when solvedFileConflicts has no
 * result for this mount and the destination item id. The first problem found stops the whole check
 * with its exception.
 */
using Codice.CM.Common.Merge;
using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.Client.Common;
using Codice.Client.Commands.Merge;

namespace Codice.Client.BaseCommands.Merge.MergeTo
{
    internal static class MergeToPendingsConflictChecker
    {
        internal static void CheckMergeToPendingConflicts(
            MergeSource mergeSource,
            MergeResult mergeResult,
            Codice.CM.Common.Serialization.MergeConflictArray solvedConflicts,
            MergeSolvedFileConflicts solvedFileConflicts)
        {
            CheckMountPendingConflicts(
                MountPointId.NOT_LOADED_ROOT,
                mergeSource,
                mergeResult,
                solvedConflicts,
                solvedFileConflicts);
        }

        static void CheckMountPendingConflicts(
            MountPointId mount,
            MergeSource mergeSource,
            MergeResult mergeResult,
            Codice.CM.Common.Serialization.MergeConflictArray solvedConflicts,
            MergeSolvedFileConflicts solvedFileConflicts)
        {
            // Only writable xlink conflicts in the solved array are recursed into, and each uses
            // its own merge source, merge result and ResolvedConflicts.
            for (int i = 0; i < solvedConflicts.Count; i++)
            {
                ClientWritableXlinkConflict writableXlinkConflict =
                    solvedConflicts[i] as ClientWritableXlinkConflict;

                if (writableXlinkConflict == null)
                    continue;

                // The nested mount id is chained from the xlink GUID and the parent mount,
                // matching the key the applier uses for lookups.
                MountPointId xlinkMpId = MountPointId.BuildForXlink(
                    writableXlinkConflict.Src.Xlink.GUID, mount);

                CheckMountPendingConflicts(
                    xlinkMpId,
                    writableXlinkConflict.XlinkMergeSource,
                    writableXlinkConflict.XlinkMergeResult,
                    writableXlinkConflict.ResolvedConflicts,
                    solvedFileConflicts);
            }

            // Directory conflicts are reported first, so a mount with both kinds of conflict fails
            // with the directory message.
            if (ContainsPendingDirectoryConflicts(mergeResult.ResultConflicts))
                throw new CmClientException("MERGE_TO_PENDING_DIRECTORY_CONFLICTS");

            if (ContainsPendingFileConflicts(
                    mount, mergeResult.ResultConflicts, solvedFileConflicts))
            {
                throw new CmClientException("MERGE_TO_PENDING_FILE_CONFLICTS");
            }
        }

        static bool ContainsPendingDirectoryConflicts(MergeTreeResult resultConflicts)
        {
            return (resultConflicts.GetUnsolvedDirectoryConflicts().Count > 0);
        }

        /// <summary>
        /// Returns on the first file conflict with no recorded result, so an empty conflict list
        /// yields false.
        /// </summary>
        static bool ContainsPendingFileConflicts(
            MountPointId mount,
            MergeTreeResult resultConflicts,
            MergeSolvedFileConflicts solvedFileConflicts)
        {
            foreach (FileConflict fileConflict in resultConflicts.FileConflicts)
            {
                if (!solvedFileConflicts.IsResolved(mount, fileConflict.Dst.RevInfo.ItemId))
                    return true;
            }

            return false;
        }
    }
}
