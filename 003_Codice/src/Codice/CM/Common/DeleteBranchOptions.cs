/*
 * Byte-sized flags for deleting a branch, with IncludeChangesets in bit 0.
 */
using System;

namespace Codice.CM.Common
{
    [Flags]
    public enum DeleteBranchOptions : byte
    {
        None = 0,
        IncludeChangesets = 1 << 0,
    }
}
