/*
 * Combinable bit flags, one bit each: Recurse | WithAddedInfo gives 3, and None is 0.
 */
using System;

namespace Codice.Client.BaseCommands
{
    [Flags]
    public enum GetStatusModifiers
    {
        None = 0,
        Recurse = 1 << 0,
        WithAddedInfo = 1 << 1,
        WithChangedInfo = 1 << 2,
        WithIgnoredInfo = 1 << 3,
        WithNotOnDiskInfo = 1 << 4,
        WithLoadedRevisionInfo = 1 << 5
    }
}
