using System;

namespace Codice.CM.Common
{
    /// <summary>
    /// Describes what lock to list
    /// </summary>
    [Flags]
    public enum ListLockOptions : byte
    {
        /// <summary>
        /// All is zero, so HasFlag(All) is true for every value; test OnlyLocked directly.
        /// </summary>
        All = 0,
        OnlyLocked = 1,
    }
}
