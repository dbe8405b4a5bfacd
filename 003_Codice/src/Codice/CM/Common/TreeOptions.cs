using System;

namespace Codice.CM.Common
{
    /// <summary>
    /// Single-bit flags that can be combined; None clears them all.
    /// </summary>
    [Flags]
    public enum TreeOptions
    {
        None = 0,

        /// <summary>
        /// Use this flag to recursively load the full tree rooted at the given parent
        /// </summary>
        Recursive = 1,

        /// <summary>
        /// Only load directories
        /// </summary>
        OnlyDirectories = 1 << 1,

        /// <summary>
        /// For the cloud tree: forces to constrain tree to user's physical workspace
        /// </summary>
        DontAllowPrune = 1 << 2,

        /// <summary>
        /// Ignore case on name check
        /// </summary>
        IgnoreCase = 1 << 3
    }
}
