/*
 * Client options as bit flags, so several can be combined; None is zero.
 */
using System;

namespace Codice.Foreign.P4.Tasks.CommandLine
{
    [Flags]
    public enum P4ClientOption
    {
        None = 0x0000,
        AllWrite = 0x0001,
        Clobber = 0x0002,
        Compress = 0x0004,
        Locked = 0x0008,
        ModTime = 0x0010,
        RmDir = 0x0020
    }
}
