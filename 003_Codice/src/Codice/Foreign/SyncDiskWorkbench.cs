using System;
using System.IO;

namespace Codice.Foreign
{
    public class SyncDiskWorkbench
    {
        /// <summary>
        /// Clears read-only attributes in every folder first so the recursive delete does not fail
        /// on read-only files.
        /// </summary>
        public static void DeleteWorkspaceDirectory(string dir)
        {
            // there is no API to remove a read-only folder
            foreach (string subDir in Directory.GetDirectories(dir))
                DeleteWorkspaceDirectory(subDir);

            foreach (string filePath in Directory.GetFiles(dir))
                File.SetAttributes(filePath, FileAttributes.Normal);

            Directory.Delete(dir, true);
        }

        public static void MoveContentsFile(
            string contentsFile,
            string dstPath)
        {
            // there is no API to move a file overwriting an existing one
            // we need remove it first and then move it
            if (File.Exists(dstPath))
                SafeFileDelete(dstPath);

            File.Move(contentsFile, dstPath);
        }

        /// <summary>
        /// Clears read-only, then renames to a unique .tmp name in the same folder before deleting
        /// it.
        /// </summary>
        static void SafeFileDelete(string path)
        {
            // The file system operation failed because the attributes for the specified
            // file or folder include FILE_ATTRIBUTE_READONLY.
            File.SetAttributes(path, FileAttributes.Normal);

            // rename with random name to avoid file lock. Sometimes, we cannot delete the file
            // but we can move it... due to a file lock issue
            string tempPath = Path.Combine(Path.GetDirectoryName(path), Guid.NewGuid().ToString("N") + ".tmp" );
            File.Move(path, tempPath);
            File.Delete(tempPath);
        }
    }
}
