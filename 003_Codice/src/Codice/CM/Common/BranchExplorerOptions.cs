/*
 * Byte-sized flag set for branch explorer options; IncludeHidden is bit 0, value 1.
 */
using System;

namespace Codice.CM.Common
{
    [Flags]
    public enum BranchExplorerOptions : byte
    {
        None = 0,
        IncludeHidden = 1 << 0,
    }
}
