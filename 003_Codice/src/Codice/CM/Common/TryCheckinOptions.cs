using System;

namespace Codice.CM.Common
{
    /// <summary>
    /// Describes a try checkin operation
    /// </summary>
    [Flags]
    public enum TryCheckinOptions : byte
    {
        /// <summary>
        /// Single-bit flags, bits 0 to 2; None means none are set.
        /// </summary>
        None = 0,

        /// <summary>
        /// If set, scan the directory to find what items has changed
        /// </summary>
        CheckChanged = 1 << 0,

        /// <summary>
        /// If set, actively the local changes will be processed
        /// </summary>
        IsGluonTryCheckin = 1 << 1,

        /// <summary>
        /// If set, skip the check for a merge for the items that have a pending merge link
        /// </summary>
        SkipCheckMergeNeeded = 1 << 2
    }
}
