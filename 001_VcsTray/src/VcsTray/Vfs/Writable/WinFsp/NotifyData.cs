/*
 * Immutable record of one pending change: its relative path, the kind of change and whether the
 * path is a directory.
 */
namespace VcsTray.Vfs.Writable.WinFsp
{
    internal struct NotifyData
    {
        public NotifyData(string relativePath, NotifyType type, bool isDirectory)
        {
            RelativePath = relativePath;
            Type = type;
            IsDirectory = isDirectory;
        }

        public readonly string RelativePath;
        public readonly NotifyType Type;
        public readonly bool IsDirectory;
    }
}
