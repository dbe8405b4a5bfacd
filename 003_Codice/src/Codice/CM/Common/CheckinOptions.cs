using System;

namespace Codice.CM.Common
{
    /// <summary>
    /// Byte-backed flags, so at most eight options fit.
    /// </summary>
    [Flags]
    public enum CheckinOptions : byte
    {
        None = 0,
        SkipCheckMergeNeeded = 1 << 0,
        ForceUpdateHead = 1 << 1,
        // An imported check-in also records its merge links and its moves.
        CreateMerge = 1 << 2,
        CreateMovedInfo = 1 << 3
    }
}
