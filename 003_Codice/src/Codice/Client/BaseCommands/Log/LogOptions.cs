using System;

namespace Codice.Client.BaseCommands.Log
{
    /// <summary>
    /// Bit flags of the log command; combine with bitwise or. None is zero, so it enables
    /// nothing.
    /// </summary>
    [Flags]
    public enum LogOptions
    {
        None = 0,
        NoBranch = 1 << 0,
        OnlyISeeAncestors = 1 << 1,
        NoMerges = 1 << 2,
        Reverse = 1 << 3,
        FromTheBeginning = 1 << 4,
        SkipChanges = 1 << 5
    }
}
