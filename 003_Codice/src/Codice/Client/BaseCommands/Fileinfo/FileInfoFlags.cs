using System;

namespace Codice.Client.BaseCommands.Fileinfo
{
    [Flags]
    public enum FileInfoFlags
    {
        None = 0,
        Status = 1 << 0,
        WortStatus = 1 << 1,
        Locking = 1 << 2,
        HeadChangeset = 1 << 3,
        LockInfo = 1 << 4,
        HeadRevisionInfo = 1 << 5
    }
}
