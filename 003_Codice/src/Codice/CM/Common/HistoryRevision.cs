/*
 * Serializable revision history record holding parent, branch, changeset, size, type, hash and
 * data availability.
 */
using System;

namespace Codice.CM.Common
{
    /// <summary>
    /// Summary description for HistoryRevision.
    /// </summary>
    [Serializable]
    public class HistoryRevision : HistoryBase
    {
        public long ParentRevisionId;
        public long BranchId;
        public long ChangeSet;
        public long Size;
        public EnumRevisionType Type;
        public HashInfo Hash;
        public DataAvailability DataStatus;

        /// <summary>
        /// Integer view of Type; the setter casts any int, and a value with no matching member is
        /// stored as-is.
        /// </summary>
        public int IType
        {
            get { return (int)Type; }
            set { Type = (EnumRevisionType)value; }
        }

        public enum DataAvailability : byte
        {
            Available,
            Archived,
            Purged
        }

        public bool InCheckOut
        {
            get
            {
                // A ChangeSet of -1 is what marks a checkout; any other value, including 0, reads
                // as not checked out.
                return ChangeSet == -1;
            }
        }
    }  // HistoryRevision
}  // Codice.CM.Common
