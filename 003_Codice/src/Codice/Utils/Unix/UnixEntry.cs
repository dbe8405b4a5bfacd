using System;

namespace Codice.Utils.Unix
{
    /// <summary>
    /// A filesystem entry (file/dir/symlink) as read by lstat(). Mode bits come straight
    /// from stat() so callers can filter on file type and permissions.
    /// </summary>
    public class UnixEntry
    {
        public readonly string FullPath;
        public readonly string Name;
        public readonly int Mode;
        /// <summary>
        /// Filled by lstat, so for a symlink this is the length of the target path.
        /// </summary>
        public readonly long Size;
        public readonly long LastAccessTimeSeconds;
        public readonly long LastWriteTimeSeconds;

        /// <summary>
        /// Times are whole seconds since the Unix epoch; sub-second parts aren't kept.
        /// </summary>
        public DateTime LastWriteTimeUtc
        {
            get { return UnixTime.ToDateTimeUtc(LastWriteTimeSeconds); }
        }

        /// <summary>
        /// Filled by lstat, so a symlink to a directory reports false here and true in
        /// IsSymbolicLink.
        /// </summary>
        public bool IsDirectory
        {
            get { return UnixFileModes.IsDirectory(Mode); }
        }

        public bool IsSymbolicLink
        {
            get { return UnixFileModes.IsSymbolicLink(Mode); }
        }

        public UnixEntry(
            string fullPath, string name, int mode,
            long size, long lastAccessTimeSeconds, long lastWriteTimeSeconds)
        {
            FullPath = fullPath;
            Name = name;
            Mode = mode;
            Size = size;
            LastAccessTimeSeconds = lastAccessTimeSeconds;
            LastWriteTimeSeconds = lastWriteTimeSeconds;
        }
    }
}
