using Codice.CM.Common;

namespace VcsTray.Vfs
{
    /// <summary>
    /// Tells the user what happened on a virtual drive: plain messages and the notifications of
    /// locked items, lack of disk space, locked workspaces and cache clean-ups.
    /// </summary>
    internal interface IShowNotification
    {
        void ShowInfo(string title, string message);
        void ShowWarning(string title, string message);
        void ShowError(string title, string message);
        void ShowLockedItemNotification(WorkspaceInfo wkInfo, string cmPath, string lockHolder);
        void ShowOutOfSpaceNotification(WorkspaceInfo wkInfo, string cmPath);
        void ShowWorkspaceLockedNotification(string wkName, LockingOperationType type);
        void ShowCacheCleanupTooBigNotification(ulong maxCacheSizeInBytes, ulong bytesToBeEvicted);
        void ShowCacheCleanupLowDiskSpaceNotification(ulong freeDiskSpaceInBytes, ulong bytesToBeEvicted);
    }
}
