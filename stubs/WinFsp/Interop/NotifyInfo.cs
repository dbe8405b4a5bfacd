// Stand-in for the change-notification records of the WinFsp .NET layer (a Windows file-system
// driver that no registry serves): one changed name with the Windows FILE_ACTION_* and
// FILE_NOTIFY_CHANGE_* values.
using System;

namespace Fsp.Interop
{
    public struct NotifyInfo
    {
        public String FileName;
        public UInt32 Action;
        public UInt32 Filter;
    }

    public static class NotifyAction
    {
        public const UInt32 Added = 1;
        public const UInt32 Removed = 2;
        public const UInt32 Modified = 3;
        public const UInt32 RenamedOldName = 4;
        public const UInt32 RenamedNewName = 5;
    }

    public static class NotifyFilter
    {
        public const UInt32 FileName = 0x001;
        public const UInt32 DirName = 0x002;
        public const UInt32 Size = 0x008;
        public const UInt32 LastWrite = 0x010;
        public const UInt32 LastAccess = 0x020;
    }
}
