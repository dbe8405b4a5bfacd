/*
 * Reapplies file-system protection values taken from a result finder to the changed items of one
 * mount, and does nothing on Windows. TryUpdate walks the mount's changes and skips those with
 * nothing on disk to fix. For each remaining change it asks TryGetFsProtection for the value and
 * hands it to TrySetFsProctionOnDisk. A failure to set one item's protection is logged and the
 * loop goes on with the next item.
 */
using System;
using System.Collections.Generic;

using Codice.Client.Commands.Tree;
using Codice.Client.Common.Tree;

using Codice.CM.Client.Differences;
using Codice.CM.Common.Checkin.Partial;
using Codice.CM.Common.Mount;

using Codice.Utils;

namespace Codice.Client.GameUI.Checkin.Confirm
{
    internal static class UpdateFsProtectionOnDisk
    {
        internal static void TryUpdate(
            string wkPath,
            MountPointId mountId,
            CheckinChangesFinder<TreeChangedNode> ciChangesFinder,
            IResultFinder resultFinder)
        {
            if (PlatformIdentifier.IsWindows())
                return;

            List<TreeChangedNode> fsChangesForMount = ciChangesFinder.GetChangesByMount(mountId);

            foreach (TreeChangedNode chg in fsChangesForMount)
            {
                // Deleted items and move sources no longer exist at their path, so there is
                // nothing on disk to update.
                if (chg.Deleted || chg.MovedSrc)
                    continue;

                if (chg.MovedDst && !chg.CheckedOut)
                {
                    // no change on disk, so no need to fix protections
                    continue;
                }

                int fsProtection;
                // Items with no protection recorded in the result keep whatever protection they
                // already have on disk.
                if (!TryGetFsProtection(mountId, chg, resultFinder, out fsProtection))
                {
                    continue;
                }

                TrySetFsProctionOnDisk(
                    chg.GetClientPath(wkPath),
                    chg.IsDirectory(),
                    fsProtection);
            }
        }

        static bool TryGetFsProtection(
            MountPointId mountId,
            TreeChangedNode chg,
            IResultFinder resultFinder,
            out int fsProtection)
        {
            // Items that are not xlinked, and xlinked ones whose xlink GUID equals the mount's own
            // id, are looked up by item id; any other xlinked item is looked up by its xlink GUID
            // instead.
            if (!chg.Xlinked)
                return resultFinder.TryGetResultFsProtection(chg.RevInfo.ItemId, out fsProtection);

            if (chg.Xlink.GUID == mountId.Id)
                return resultFinder.TryGetResultFsProtection(chg.RevInfo.ItemId, out fsProtection);

            return resultFinder.TryGetXlinkResultFsProtection(chg.Xlink.GUID, out fsProtection);
        }

        static void TrySetFsProctionOnDisk(
            string path, bool bIsDirectory, int fsProtection)
        {
            // Errors are caught per item so that one failing path does not abort the rest of the
            // mount.
            try
            {
                BaseCommands.BaseServices.SetItemFSProtection(
                    path, bIsDirectory, fsProtection, true);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Error setting the FS protection '{0}' to '{1}'. Error: {2}",
                    FSProtectionConverter.GetUnixPermissionsString(fsProtection),
                    path, ex.Message);

                mLog.DebugFormat("StackTrace: {0}", ex.StackTrace);
            }
        }

        static readonly LogWrapper.ILog mLog = LogWrapper.LogManager.GetLogger("Checkin");
    }
}
