/*
 * Contract for disk access: getting and setting an item's protection as an int, and reading
 * symlink write times. It also deletes, detects, moves and updates symlinks.
 */
using System;

namespace Codice.Client.BaseCommands
{
    public interface IUnixDiskAccess
    {
        int GetItemFSProtection(string path, bool bDir);

        void SetItemFSProtection(string path, bool bDir, int protection);

        DateTime GetSymlinkLastWriteTimeUtc(string path);

        DateTime GetSymlinkLastWriteTime(string path);

        void DeleteSymlink(string path);

        bool IsSymlinkOnDisk(string path);

        void MoveSymlinkOnDisk(string oldPath, string newPath);

        void UpdateSymlink(string path, string newTarget);
    }
}
