/*
 * Serializable checkin input: pending merge links, a comment, UTC ticks, parent and new changeset
 * ids that default to -1, and a new changeset GUID that defaults to Guid.Empty.
 */
using System;

namespace Codice.CM.Common
{
    /// <summary>
    /// Summary description for CheckInSource.
    /// </summary>
    [Serializable]
    public class CheckinSource
    {
        public Serialization.SerializedPendingMergeLinks pendingMergeLinks;

        public string comment;
        public ulong utcTimeTicks = 0;

        public long parentCset = -1;
        public long newCsetId = -1;
        public Guid newCsetGuid = Guid.Empty;
    }
}
