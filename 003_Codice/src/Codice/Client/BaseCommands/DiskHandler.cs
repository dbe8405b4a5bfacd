/*
 * Implements IDiskHandler by passing each call straight to the static BaseServices helpers.
 * Callers can work against the interface while the file-system work, timing and platform branching
 * stay in BaseServices. It holds no state, and GetFileSize is the only call that supplies an
 * argument of its own.
 */
using Codice.Client.Common;
using Codice.Utils;
using Codice.CM.Common;

namespace Codice.Client.BaseCommands
{
    public class DiskHandler : IDiskHandler
    {
        public string MarkAsPrivate(string path)
        {
            return BaseServices.MarkAsPrivate(path);
        }

        public void MoveOnDisk(string oldPath, string newPath)
        {
            BaseServices.MoveOnDisk(oldPath, newPath);
        }

        public bool FileExists(string path)
        {
            return BaseServices.FileExists(path);
        }

        public bool DirectoryExists(string path)
        {
            return BaseServices.DirectoryExists(path);
        }

        public void CreateDirectory(string path)
        {
            BaseServices.CreateDirectory(path);
        }

        public void DeleteFile(string path)
        {
            BaseServices.DeleteFile(path);
        }

        public bool DeleteDirectoryIfEmtpy(string path)
        {
            return BaseServices.DeleteDirectoryIfEmtpy(path);
        }

        /// <summary>
        /// Returns -1 on Windows or when the client config ignores file-system protection;
        /// otherwise it returns the Unix helper's value.
        /// </summary>
        public int GetItemFSProtection(
            string path,
            bool bDir)
        {
            return BaseServices.GetItemFSProtection(path, bDir);
        }

        public void SetItemFsProtection(
            string path,
            bool bDir,
            int fsProtection,
            bool bForceKeepWritable)
        {
            BaseServices.SetItemFSProtection(
                path, bDir, fsProtection, bForceKeepWritable);
        }

        /// <summary>
        /// Passing false skips the existence check, so a missing regular file makes FileInfo.Length
        /// throw instead of returning 0. A symlink yields twice its target length.
        /// </summary>
        public long GetFileSize(string filename)
        {
            return BaseServices.CalcFileSize(filename, false);
        }

        public HashInfo GetFileHashInfo(
            string filename,
            bool bIsVfs,
            HashAlgorithmType hashAlgorithmType)
        {
            return BaseServices.CalcFileHashInfo(
                filename, bIsVfs, hashAlgorithmType);
        }
    }
}
