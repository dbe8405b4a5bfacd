using System;
using System.Collections.Generic;

namespace Codice.Foreign.P4.Tasks.CommandLine
{
    /// <summary>
    /// Changelist record that also carries the changed files, filled in by GetFullChangelistInfo.
    /// </summary>
    public class LegacyP4Changelist
    {
        /// <summary>
        /// Perforce changelist id
        /// </summary>
        public int Id { get; internal set; }

        /// <summary>
        /// Boolean that states whether the changelist is pending or not
        /// </summary>
        public bool Pending { get; internal set; }

        /// <summary>
        /// List of changed file changelist object
        /// </summary>
        public IList<P4FileMetaData> Files { get; set; }

        /// <summary>
        /// Changelist description, including extra information
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Perforce ownername
        /// </summary>
        public string OwnerName { get; set; }

        /// <summary>
        /// Perforce clientid
        /// </summary>
        public string ClientId { get; set; }

        /// <summary>
        /// Last changelist metadata modification date
        /// </summary>
        public DateTime ModifiedDate { get; internal set; }

        /// <summary>
        /// Changelist status
        /// </summary>
        public P4ChangeListType Type
        {
            get { return _type; }
            set { _type = value; }
        }

        /// <summary>
        /// Leaves Files null and Type at its default; the other constructor sets both.
        /// </summary>
        public LegacyP4Changelist()
        {
        }

        public LegacyP4Changelist(int id, bool pending)
        {
            Id = id;
            Pending = pending;
            Type = P4ChangeListType.None;
            // Starts empty so callers can add files without a null check.
            Files = new List<P4FileMetaData>();
        }

        P4StringEnum<P4ChangeListType> _type;
    }
}
