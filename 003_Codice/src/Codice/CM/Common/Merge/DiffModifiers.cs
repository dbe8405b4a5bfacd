using System;

namespace Codice.CM.Common.Merge
{
    [Flags]
    public enum DiffModifiers
    {
        /// <summary>
        /// Flags start at bit 1; bit 0 is not used.
        /// </summary>
        None = 0,

        ReturnForApplying = 1 << 1,
        ExtendedMergeInfo = 1 << 2,
        IncludeChangedDirectories = 1 << 3,

        UseSecuredTrees = 1 << 4,

        // Avoid removing result entries once the result has been updated
        DontAllowPrune = 1 << 5,
    }
}
