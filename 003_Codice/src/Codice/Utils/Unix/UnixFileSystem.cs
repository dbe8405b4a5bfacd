/*
 * Wraps libc file calls on paths converted to NUL-terminated UTF-8 bytes, reading stat results
 * from a raw buffer through UnixStatBuffer into UnixEntry objects or single values. Every stat
 * goes through the private LStat helper, so symbolic links are described themselves rather than
 * followed. Failures surface either as a false or null result or as an IOException built right
 * after the failing call, while errno still belongs to that call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

using Codice.LogWrapper;

namespace Codice.Utils.Unix
{
    /// <summary>
    /// Filesystem operations that System.IO cannot express: mode bits, access times,
    /// symlinks, chmod and lutimes. Byte[] buffers carry the raw structs (strings cross the
    /// boundary as UTF-8 NUL-terminated arrays).
    /// </summary>
    public static class UnixFileSystem
    {
        public static bool TryGetEntry(string path, out UnixEntry entry)
        {
            entry = null;

            byte[] statBuffer = UnixStatBuffer.Allocate();

            // A failed stat leaves entry null, and errno is not kept, so callers only learn that
            // the call failed.
            if (LStat(path, statBuffer) != 0)
                return false;

            entry = BuildEntry(path, Path.GetFileName(path), statBuffer);

            return true;
        }

        public static bool Exists(string path)
        {
            byte[] statBuffer = UnixStatBuffer.Allocate();

            // Because the call is lstat, a dangling symbolic link still counts as existing.
            return LStat(path, statBuffer) == 0;
        }

        public static bool IsSymbolicLink(string path)
        {
            byte[] statBuffer = UnixStatBuffer.Allocate();

            if (LStat(path, statBuffer) != 0)
                return false;

            return UnixFileModes.IsSymbolicLink(UnixStatBuffer.GetMode(statBuffer));
        }

        public static int GetProtection(string path)
        {
            byte[] statBuffer = UnixStatBuffer.Allocate();

            if (LStat(path, statBuffer) != 0)
                throw BuildException("stat", path);

            // The full st_mode is returned with its type bits included: a 0644 regular file gives
            // 0x81A4, not 0x1A4, so mask with ACCESSPERMS for permissions only.
            return UnixStatBuffer.GetMode(statBuffer);
        }

        public static void SetProtection(string path, int mode)
        {
            // chmod follows symbolic links, so the mode applies to the link's target.
            if (UnixNativeMethods.chmod(UnixNativeMethods.ToNativePath(path), (uint)mode) != 0)
                throw BuildException("chmod", path);
        }

        public static DateTime GetLastWriteTimeUtc(string path)
        {
            byte[] statBuffer = UnixStatBuffer.Allocate();

            if (LStat(path, statBuffer) != 0)
                throw BuildException("stat", path);

            return UnixTime.ToDateTimeUtc(UnixStatBuffer.GetLastWriteTimeSeconds(statBuffer));
        }

        public static string GetSymbolicLinkTarget(string path)
        {
            byte[] nativePath = UnixNativeMethods.ToNativePath(path);

            int bufferSize = INITIAL_LINK_BUFFER_SIZE;

            // Sizes tried are 1024, 2048 and so on up to 65536, so there are seven calls at most,
            // and a target needing more returns null.
            while (bufferSize <= MAX_LINK_BUFFER_SIZE)
            {
                byte[] buffer = new byte[bufferSize];

                long length = UnixNativeMethods.readlink(
                    nativePath, buffer, new IntPtr(bufferSize)).ToInt64();

                // readlink fails for paths that are not links or cannot be read, and errno is not
                // reported.
                if (length < 0)
                    return null;

                // A target filling the whole buffer may be truncated; retry with a bigger one.
                if (length < bufferSize)
                    return Encoding.UTF8.GetString(buffer, 0, (int)length);

                bufferSize *= 2;
            }

            return null;
        }

        public static void CreateSymbolicLink(string path, string target)
        {
            // libc symlink takes the target first and the new link path second, the reverse of
            // this method's parameters.
            int result = UnixNativeMethods.symlink(
                UnixNativeMethods.ToNativePath(target),
                UnixNativeMethods.ToNativePath(path));

            if (result != 0)
                throw BuildException("symlink", path);
        }

        public static void Delete(string path)
        {
            if (UnixNativeMethods.unlink(UnixNativeMethods.ToNativePath(path)) != 0)
                throw BuildException("unlink", path);
        }

        /// <summary>
        /// Entries that can't be stat()'d (permissions, races) are skipped instead of
        /// failing the whole directory read.
        /// </summary>
        public static List<UnixEntry> GetDirectoryEntries(string directory)
        {
            var entries = new List<UnixEntry>();

            // One buffer is reused for all entries; BuildEntry copies every field out before the
            // next lstat overwrites it.
            byte[] statBuffer = UnixStatBuffer.Allocate();

            // Entry paths come from EnumerateFileSystemEntries joined to directory, and that call
            // itself throws if the directory cannot be listed.
            foreach (string entryPath in Directory.EnumerateFileSystemEntries(directory))
            {
                if (LStat(entryPath, statBuffer) != 0)
                {
                    // errno is read here, before any other native call can overwrite it.
                    mLog.DebugFormat(
                        "Skipped '{0}' from the directory entries: {1}",
                        entryPath, UnixErrno.GetDescription(UnixErrno.GetLast()));

                    continue;
                }

                entries.Add(BuildEntry(
                    entryPath, Path.GetFileName(entryPath), statBuffer));
            }

            return entries;
        }

        public static bool TrySetSymbolicLinkTimes(
            string path, long accessTimeSeconds, long writeTimeSeconds, out string error)
        {
            error = null;

            // 2 x struct timeval (tv_sec, tv_usec) as lutimes() expects.
            byte[] times = new byte[TIMEVAL_SIZE * 2];

            // Access time fills bytes 0-7 and write time bytes 16-23, while both tv_usec fields
            // stay zero, so sub-second parts are dropped. BitConverter writes host byte order,
            // which matches what libc reads.
            Buffer.BlockCopy(
                BitConverter.GetBytes(accessTimeSeconds), 0, times, 0, sizeof(long));

            Buffer.BlockCopy(
                BitConverter.GetBytes(writeTimeSeconds), 0, times, TIMEVAL_SIZE, sizeof(long));

            if (UnixNativeMethods.lutimes(UnixNativeMethods.ToNativePath(path), times) == 0)
                return true;

            // On failure the errno text is returned through error instead of an exception.
            error = UnixErrno.GetDescription(UnixErrno.GetLast());

            return false;
        }

        static UnixEntry BuildEntry(string fullPath, string name, byte[] statBuffer)
        {
            return new UnixEntry(
                fullPath,
                name,
                UnixStatBuffer.GetMode(statBuffer),
                UnixStatBuffer.GetSize(statBuffer),
                UnixStatBuffer.GetLastAccessTimeSeconds(statBuffer),
                UnixStatBuffer.GetLastWriteTimeSeconds(statBuffer));
        }

        static int LStat(string path, byte[] statBuffer)
        {
            return UnixNativeMethods.LStat(
                UnixNativeMethods.ToNativePath(path), statBuffer);
        }

        /// <summary>
        /// Call this only right after the failing native call: the message reads the current last
        /// error, and a later call with SetLastError may replace it.
        /// </summary>
        static IOException BuildException(string operation, string path)
        {
            return new IOException(string.Format(
                "Unable to {0} '{1}': {2}",
                operation, path, UnixErrno.GetDescription(UnixErrno.GetLast())));
        }

        const int INITIAL_LINK_BUFFER_SIZE = 1024;
        const int MAX_LINK_BUFFER_SIZE = 64 * 1024;
        const int TIMEVAL_SIZE = 16; // 8-byte tv_sec + 8-byte tv_usec, 64-bit targets

        static readonly ILog mLog = LogManager.GetLogger("UnixFileSystem");
    }
}
