/*
 * Holds Win32 constants: the FILE_ACTION codes that ReadDirectoryChangesW reports in each change
 * record, and the FILE_NOTIFY_CHANGE filter bits.
 */
using System;
using System.Security.Permissions;

namespace Codice.Client.Common.FsNodeReaders.Watcher
{
    public partial class MonoFileSystemWatcher
    {
        [SecurityPermission(
            SecurityAction.LinkDemand,
            Flags = SecurityPermissionFlag.UnmanagedCode)]
        internal static class Direct
        {
            /// <summary>
            /// CompletionStatusChanged pairs codes 4 and 5 into one rename.
            /// NotifyFileSystemEventArgs maps codes 1 to 3 to events.
            /// </summary>
            public const Int32 FILE_ACTION_ADDED = 1;

            public const Int32 FILE_ACTION_REMOVED = 2;

            public const Int32 FILE_ACTION_MODIFIED = 3;

            public const Int32 FILE_ACTION_RENAMED_OLD_NAME = 4;

            public const Int32 FILE_ACTION_RENAMED_NEW_NAME = 5;

            public const Int32 FILE_NOTIFY_CHANGE_FILE_NAME = 1;

            public const Int32 FILE_NOTIFY_CHANGE_DIR_NAME = 2;

            /// <summary>
            /// This is FILE_NAME | DIR_NAME, that is 1 | 2 = 3.
            /// </summary>
            public const Int32 FILE_NOTIFY_CHANGE_NAME = 3;

            public const Int32 FILE_NOTIFY_CHANGE_ATTRIBUTES = 4;

            public const Int32 FILE_NOTIFY_CHANGE_SIZE = 8;

            public const Int32 FILE_NOTIFY_CHANGE_LAST_WRITE = 16;

            public const Int32 FILE_NOTIFY_CHANGE_LAST_ACCESS = 32;

            public const Int32 FILE_NOTIFY_CHANGE_CREATION = 64;

            public const Int32 FILE_NOTIFY_CHANGE_SECURITY = 256;
        }
    }
}
