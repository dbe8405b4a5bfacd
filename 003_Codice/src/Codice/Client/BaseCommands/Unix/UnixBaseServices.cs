/*
 * Unix file-system helpers for timestamps, permissions and symlinks. All disk work goes through
 * one IUnixDiskAccess, created from a factory by the static field initializer.
 */
using System;

using Codice.Client.Common;
using Codice.LogWrapper;

namespace Codice.Client.BaseCommands.Unix
{
    public static class UnixBaseServices
    {
        /// <summary>
        /// The subtraction ignores DateTimeKind, so only a UTC input gives a true Unix time. The
        /// cast truncates toward zero, so an input 90.9 seconds after the epoch gives 90.
        /// </summary>
        public static long ConvertToUnixTime(DateTime datetime)
        {
            DateTime sTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            return (long)(datetime - sTime).TotalSeconds;
        }

        internal static int GetItemFSProtection(string path, bool bDir)
        {
            // On Windows, -1 is returned without reading the disk.
            if (Utils.PlatformIdentifier.IsWindows())
                return -1;

            int prot = mFSResolver.GetItemFSProtection(path, bDir);
            return GetItemFSProtection(prot);
        }

        internal static int GetItemFSProtection(int prot)
        {
            return UnixPermissions.GetItemFSProtection(prot);
        }

        internal static void SetItemFSProtection(
            string path, bool bDir, int protection, bool bForceKeepWritable)
        {
            // The owner write bit is added for directories, when forced, or when the config does
            // not ask for read-only files. So only files can be left without it, and only under
            // that setting.
            if (bForceKeepWritable || bDir ||
                !ClientConfig.Get().SetFilesAsReadOnly())
            {
                protection |= UnixPermissions.GetPermissionS_IWUSR();
            }

            try
            {
                mFSResolver.SetItemFSProtection(path, bDir, protection);
            }
            catch (Exception ex)
            {
                // Rethrows with a chmod-prefixed message that holds the original message and the
                // item path.
                throw new Exception(
                    string.Format("chmod: {0}. Item: {1}", ex.Message, path));
            }
        }

        internal static DateTime GetSymlinkLastWriteTimeUtc(string path)
        {
            try
            {
                return mFSResolver.GetSymlinkLastWriteTimeUtc(path);
            }catch(Exception ex)
            {
                // A failure is logged and the current time is returned instead of throwing, unlike
                // GetSymlinkLastWriteTime below.
                mSymlinkLog.ErrorFormat(
                    "Error getting last write time for file {0}. {1}. Returning DateTime.Now",
                    path,
                    ex.Message);
                return DateTime.Now;
            }
        }

        internal static DateTime GetSymlinkLastWriteTime(string path)
        {
            return mFSResolver.GetSymlinkLastWriteTime(path);
        }

        internal static void DeleteSymlink(string path)
        {
            mFSResolver.DeleteSymlink(path);
        }

        internal static bool IsSymlinkOnDisk(string path)
        {
            return mFSResolver.IsSymlinkOnDisk(path);
        }

        internal static void MoveSymlinkOnDisk(string oldPath, string newPath)
        {
            mFSResolver.MoveSymlinkOnDisk(oldPath, newPath);
        }

        internal static void UpdateSymlink(string path, string newTarget)
        {
            mFSResolver.UpdateSymlink(path, newTarget);
        }

        static IUnixDiskAccess mFSResolver = UnixDiskAccessFactory.GetFSResolver();
        static readonly ILog mSymlinkLog = LogManager.GetLogger("Symlink");
    }
}
