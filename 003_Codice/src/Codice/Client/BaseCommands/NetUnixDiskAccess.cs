/*
 * Implements the Unix disk-access interface by forwarding each call to UnixFileSystem, adding a
 * few rules of its own. Protection changes are skipped for symbolic links that are not flagged as
 * directories. Moving a symlink means creating a link with the same target at the new path and
 * then deleting the old one. The old entry's access and write times are then copied onto the new
 * link, and a failure to do so is only logged.
 */
using System;

using UnixEntry = Codice.Utils.Unix.UnixEntry;
using UnixFileSystem = Codice.Utils.Unix.UnixFileSystem;

namespace Codice.Client.BaseCommands
{
    internal class NetUnixDiskAccess : IUnixDiskAccess
    {
        public int GetItemFSProtection(
            string path,
            bool bDir)
        {
            return UnixFileSystem.GetProtection(path);
        }

        public void SetItemFSProtection(
            string path,
            bool bDir,
            int protection)
        {
            // A path passed as a non-directory that turns out to be a symbolic link gets no
            // protection change; when bDir is true no link check is made at all.
            if (!bDir &&
                UnixFileSystem.IsSymbolicLink(path))
                return;

            UnixFileSystem.SetProtection(path, protection);
        }

        public DateTime GetSymlinkLastWriteTimeUtc(string path)
        {
            return UnixFileSystem.GetLastWriteTimeUtc(path);
        }

        public void DeleteSymlink(string path)
        {
            UnixFileSystem.Delete(path);
        }

        public bool IsSymlinkOnDisk(string path)
        {
            return UnixFileSystem.Exists(path);
        }

        public void MoveSymlinkOnDisk(string oldPath, string newPath)
        {
            UnixEntry oldEntry;
            // The entry is read before anything changes, so its timestamps survive the delete
            // below and can be put back on the new link.
            if (!UnixFileSystem.TryGetEntry(oldPath, out oldEntry))
                throw new ArgumentException(String.Format(
                    "'{0}' does not exist", oldPath));

            string target = UnixFileSystem.GetSymbolicLinkTarget(oldPath);
            if (target == null)
                throw new System.IO.IOException(String.Format(
                    "Unable to read the symbolic link target of '{0}'",
                    oldPath));

            // The new link is created before the old one is deleted, so if creation throws, the
            // original link is left in place.
            UnixFileSystem.CreateSymbolicLink(newPath, target);

            UnixFileSystem.Delete(oldPath);

            RestoreTimestamps(
                newPath, oldEntry.LastAccessTimeSeconds,
                oldEntry.LastWriteTimeSeconds);
        }

        public void UpdateSymlink(string path, string newTarget)
        {
            // Deleting first lets CreateSymbolicLink work on a path that already holds a link; a
            // missing path is simply created.
            if (UnixFileSystem.Exists(path))
                UnixFileSystem.Delete(path);

            UnixFileSystem.CreateSymbolicLink(path, newTarget);
        }

        public DateTime GetSymlinkLastWriteTime(string path)
        {
            // Same value as GetSymlinkLastWriteTimeUtc, converted to the machine's local time
            // zone.
            return UnixFileSystem.GetLastWriteTimeUtc(path).ToLocalTime();
        }

        static void RestoreTimestamps(
            string path, long accessTimeSeconds, long writeTimeSeconds)
        {
            string errorMsg;
            // Restoring the timestamps is best effort: on failure the move still counts as done,
            // and only a warning with the reported error is logged.
            if (UnixFileSystem.TrySetSymbolicLinkTimes(
                    path, accessTimeSeconds, writeTimeSeconds, out errorMsg))
                return;

            mLog.WarnFormat(
                "Unable to restore the timestamps of the moved symlink '{0}': {1}",
                path, errorMsg);
        }

        static readonly Codice.LogWrapper.ILog mLog =
            Codice.LogWrapper.LogManager.GetLogger("NetUnixDiskAccess");
    }
}
