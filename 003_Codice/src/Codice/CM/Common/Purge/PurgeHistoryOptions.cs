using System;

namespace Codice.CM.Common.Purge
{
    /// <summary>
    /// Options for listing past purge operations.
    /// </summary>
    [Flags]
    public enum PurgeHistoryOptions
    {
        /// <summary>
        /// Sepcifies that all fields of the purge report entry should be returned.
        /// </summary>
        None = 0,

        /// <summary>
        /// Specifies that only the id and the status of the purge report entry should be returned.
        /// </summary>
        ReturnOnlyIdAndStatusFields = 1
    }
}
