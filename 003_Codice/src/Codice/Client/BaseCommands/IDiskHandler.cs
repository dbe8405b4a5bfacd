/*
 * Disk operations contract covering file size and hash, existence checks, private marking,
 * protection setting, and directory creation and removal. It also covers file deletion and moves.
 * MarkAsPrivate returns a string and DeleteDirectoryIfEmtpy a bool; the other changing operations
 * return nothing.
 */
using Codice.CM.Common;
using Codice.Utils;

namespace Codice.Client.BaseCommands
{
    public interface IDiskHandler
    {
        long GetFileSize(string filename);

        HashInfo GetFileHashInfo(string filename, bool bIsVfs, HashAlgorithmType hashAlgorithmType);

        bool FileExists(string path);

        bool DirectoryExists(string path);

        string MarkAsPrivate(string path);

        void SetItemFsProtection(string path, bool bDir, int fsProtection, bool bForceKeepWritable);

        void CreateDirectory(string path);

        void DeleteFile(string path);

        bool DeleteDirectoryIfEmtpy(string path);

        void MoveOnDisk(string oldPath, string newPath);
    }
}
