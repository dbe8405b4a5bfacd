using System;
using System.IO;

namespace Codice.Utils
{
    /// <summary>
    /// Paths for temporary files: each call gives a new name (a Guid) in the system's temporary
    /// folder; the file itself is not created.
    /// </summary>
    public static class TempPath
    {
        public static string GetTempPath()
        {
            return Path.GetTempPath();
        }

        public static string GetTempFilePath()
        {
            return GetTempFilePathWithExtension(null);
        }

        public static string GetTempFilePathWithExtension(string extension)
        {
            return Path.Combine(GetTempPath(), Guid.NewGuid().ToString()) + extension;
        }
    }
}
