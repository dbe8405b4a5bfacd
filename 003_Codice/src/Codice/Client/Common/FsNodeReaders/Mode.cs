using System;

namespace Codice.Client.Common.FsNodeReaders
{
    /// <summary>
    /// The st_mode bits of a native stat buffer (file type and owner write permission).
    /// </summary>
    [Flags]
    internal enum Mode : uint
    {
        UW = 0x0080,
        FIFO = 0x1000,
        CharDevice = 0x2000,
        Directory = 0x4000,
        File = 0x8000
    }
}
