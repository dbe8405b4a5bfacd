using System;

namespace Codice.Client.BaseCommands.Log
{
    /// <summary>
    /// Bit flags of the log command; combine with bitwise or. None is zero, so it enables
    /// nothing. (Log/LogOptions.cs holds the log's output classes, so this file has another name.)
    /// </summary>
    [Flags]
    public enum LogOptions
    {
        None = 0,
        AllBranches = 1 << 0,
        Ancestors = 1 << 1,
        FromTheBeginning = 1 << 2,
        SkipChanges = 1 << 3,
        Reverse = 1 << 4,
        OnlyISeeAncestors = 1 << 5,
        NoMerges = 1 << 6,
        NoBranch = 1 << 7
    }
}
