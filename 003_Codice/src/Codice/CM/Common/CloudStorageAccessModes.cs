/*
 * Byte-sized access flags that combine, so Read | Write | Delete is 7; no member names 0.
 */
using System;

namespace Codice.CM.Common
{
    [Flags]
    public enum CloudStorageAccessModes : byte
    {
        Read = 1 << 0,
        Write = 1 << 1,
        Delete = 1 << 2
    }
}
