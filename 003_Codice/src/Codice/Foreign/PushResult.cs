using System.Collections.Generic;

namespace Codice.Foreign
{
    /// <summary>
    /// Outcome of pushing references to the remote.
    /// </summary>
    public class PushResult
    {
        /// <summary>
        /// The names and error messages of the references that were rejected
        /// </summary>
        public Dictionary<string, string> RejectedReferences;
        /// <summary>
        /// True if all the references have been rejected, false otherwise.
        /// </summary>
        public bool AllReferencesRejected;
    }
}
