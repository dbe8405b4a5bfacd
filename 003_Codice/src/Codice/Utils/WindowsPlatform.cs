/*
 * Creates, deletes and inspects symbolic links through System.IO, and rebuilds paths with the
 * letter case they have on disk. CreateOrUpdateSymlink removes an existing reparse point before
 * creating the link, and reports failure as false plus a log line. GetRealPathOnDisk asks
 * GetNameOnDisk for each element in turn and stops looking names up after the first missing one.
 */
using System;
using System.IO;

using Codice.LogWrapper;

namespace Codice.Utils
{
    /// <summary>
    /// The Windows side of the symlink and real-path operations (reparse points, real names on
    /// disk), written with the file system calls of the runtime.
    /// </summary>
    public static class WindowsPlatform
    {
        public static bool CreateOrUpdateSymlink(string path, string target, bool bIsDirectory)
        {
            try
            {
                // Only a reparse point is removed. A plain file or folder at path stays, so
                // creation then throws and the method returns false.
                if (IsMountPointOrWindowsSymlink(path))
                    DeleteSymlink(path);

                if (bIsDirectory)
                    Directory.CreateSymbolicLink(path, target);
                else
                    File.CreateSymbolicLink(path, target);

                return true;
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Cannot create the symlink {0} -> {1}: {2}",
                    path, target, ex.Message);
                return false;
            }
        }

        public static void DeleteSymlink(string path)
        {
            // Deleting a directory link removes the link only, never its target.
            if (Directory.Exists(path))
            {
                // Directory.Delete is not recursive, so a real folder with content throws instead
                // of being emptied; exceptions here reach the caller.
                Directory.Delete(path);
                return;
            }

            File.Delete(path);
        }

        public static bool IsMountPointOrWindowsSymlink(string path)
        {
            try
            {
                // A missing path throws FileNotFoundException, which is an IOException, so it
                // reads as not a link.
                return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }

        public static string GetSubstitutionName(string path)
        {
            FileSystemInfo info = Directory.Exists(path) ?
                new DirectoryInfo(path) : new FileInfo(path);

            // LinkTarget is the stored target text, possibly relative and not resolved, and null
            // when path is not a link.
            return info.LinkTarget;
        }

        public static string ToNativeSymlinkSeparator(string target)
        {
            return target.Replace('/', '\\');
        }

        /// <summary>
        /// Gives the path with each existing element named as it is on disk. With preserveName,
        /// the last element keeps the name the caller gave.
        /// </summary>
        public static string GetRealPathOnDisk(string path, bool preserveName)
        {
            string root = Path.GetPathRoot(path);
            // RemoveEmptyEntries drops doubled and trailing separators: for C:\Work\SRC\ the root
            // is C:\ and the elements are Work and SRC.
            string[] elements = path.Substring(root.Length).Split(
                new char[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar },
                StringSplitOptions.RemoveEmptyEntries);

            string result = root;
            bool bExists = Directory.Exists(root);

            for (int i = 0; i < elements.Length; i++)
            {
                string name = elements[i];
                bool bIsLast = i == elements.Length - 1;

                // Example: with C:\work\src\Main.cs on disk, C:\Work\SRC\main.cs becomes
                // C:\work\src\Main.cs, or C:\work\src\main.cs with preserveName. After a missing
                // element, the rest are kept as given.
                if (bExists && !(bIsLast && preserveName))
                    name = GetNameOnDisk(result, name, out bExists);

                result = Path.Combine(result, name);
            }

            return result;
        }

        /// <summary>
        /// Scans every entry of parent for the first case-insensitive match. An unreadable or
        /// missing parent counts as not found, and the name comes back unchanged.
        /// </summary>
        static string GetNameOnDisk(string parent, string name, out bool bExists)
        {
            try
            {
                foreach (string entry in Directory.EnumerateFileSystemEntries(parent))
                {
                    string entryName = Path.GetFileName(entry);

                    if (!entryName.Equals(name, StringComparison.OrdinalIgnoreCase))
                        continue;

                    bExists = true;
                    return entryName;
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }

            bExists = false;
            return name;
        }

        static readonly ILog mLog = LogManager.GetLogger("WindowsPlatform");
    }
}
