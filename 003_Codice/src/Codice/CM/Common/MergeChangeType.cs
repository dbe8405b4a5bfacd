/*
 * Bit flags for merge change kinds; All is 63, the union of the six nonzero flags 1 through 32.
 */
using System;

namespace Codice.CM.Common
{
    [Serializable]
    [Flags]
    public enum MergeChangeType : short
    {
        None = 0,
        Copied = 1,
        Replaced = 2,
        Merged = 4,
        Moved = 8,
        Deleted = 16,
        Added = 32,
        All = 63
    }
}
