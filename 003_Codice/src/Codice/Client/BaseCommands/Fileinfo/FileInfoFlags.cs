/*
 * Combinable bit flags, so Locking | Status gives 5; None is 0.
 */
using System;

namespace Codice.Client.BaseCommands.Fileinfo
{
    [Flags]
    public enum FileInfoFlags
    {
        None = 0,
        Locking = 1 << 0,
        HeadChangeset = 1 << 1,
        Status = 1 << 2,
        WortStatus = 1 << 3
    }
}
