/*
 * Returns path unchanged when PathHelper.GetParentPath gives a non-empty parent. For a path
 * without a parent, it returns PathHelper.GetVolumeId(path) instead.
 */
using System.IO;
using System.Runtime.Versioning;

using Codice.Client.Common;

namespace VcsTray.Vfs
{
    public static class FixDrivePath
    {
        public static string Fix(string path)
        {
            string parentPath = PathHelper.GetParentPath(path, Path.DirectorySeparatorChar);

            if (!string.IsNullOrEmpty(parentPath))
                return path;

            return PathHelper.GetVolumeId(path);
        }
    }
}
