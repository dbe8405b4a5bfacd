using System;

namespace Codice.CM.Common
{
    /// <summary>
    /// Describes a lock operation
    /// </summary>
    [Flags]
    public enum LockOptions : byte
    {
        /// <summary>
        /// None is the zero default; the other values are single bits and can be combined.
        /// </summary>
        None = 0,

        /// <summary>
        /// Set this flag to act as a client, without an actual checkin, creating a local lock
        /// </summary>
        CustomCreation = 1,

        /// <summary>
        /// Create a local lock, with a custom comment, to use ONLY when there is a file in conflict
        /// </summary>
        FileConflict = 2,
    }
}
