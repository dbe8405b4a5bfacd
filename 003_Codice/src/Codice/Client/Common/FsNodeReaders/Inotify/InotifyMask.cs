using System;

namespace Codice.Client.Common.FsNodeReaders.Inotify
{
    /// <summary>
    /// The event and watch flags of Linux inotify (sys/inotify.h).
    /// </summary>
    [Flags]
    public enum InotifyMask : uint
    {
        Modify = 0x00000002,
        Attrib = 0x00000004,
        MovedFrom = 0x00000040,
        MovedTo = 0x00000080,
        Create = 0x00000100,
        Delete = 0x00000200,
        DeleteSelf = 0x00000400,
        MoveSelf = 0x00000800,
        Overflow = 0x00004000,
        OnlyDir = 0x01000000,
        DontFollow = 0x02000000,
        Directory = 0x40000000
    }
}
