using System;

namespace Codice.Client.Common.FsNodeReaders
{
    /// <summary>
    /// The options of libc fts_open and fts_children (fts.h).
    /// </summary>
    [Flags]
    internal enum FtsOptions
    {
        FTS_NONE = 0,
        FTS_PHYSICAL = 0x0010
    }
}
