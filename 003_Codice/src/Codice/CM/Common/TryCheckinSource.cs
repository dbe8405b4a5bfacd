/*
 * Serializable trial-checkin input: pending merge links, the loaded changeset id and a comment.
 */
using System;

namespace Codice.CM.Common
{
    /// <summary>
    /// Summary description for TryCheckinSource.
    /// </summary>
    [Serializable]
    public class TryCheckinSource
    {
        public Serialization.SerializedPendingMergeLinks pendingMergeLinks;
        public long loadedChangesetId;
        public string comment;
    }
}
