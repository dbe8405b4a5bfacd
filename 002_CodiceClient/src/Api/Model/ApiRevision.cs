/*
 * Revision model for the API. It copies ids, size, timestamps and checkout state from a
 * RevisionInfo and turns two fields into text: the revision type into a readable name and the
 * content hash into Base64. The static type mapper is shared with the history model.
 */
using System;
using System.ComponentModel.DataAnnotations;

using Codice.CM.Common;

using Codice.Client.Common;

namespace Codice.Client.Api.Model
{
    public class ApiRevision
    {
        public ApiRevision()
        {
        }

        public ApiRevision(Codice.CM.Common.RevisionInfo revInfo)
        {
            Id = revInfo.Id;
            Type = GetReadableRevisionType(revInfo.Type);
            ParentId = revInfo.ParentId;
            ItemId = revInfo.ItemId;
            Size = revInfo.Size;
            // The raw hash bytes are Base64 encoded so the hash can be carried as a JSON string.
            Hash = Convert.ToBase64String(revInfo.Hash.Hash);
            BranchId = revInfo.BranchId;
            ChangesetId = revInfo.Changeset;
            IsCheckedOut = revInfo.CheckedOut;
            CreationDate = revInfo.UtcTimeStamp;
            RepositoryId = revInfo.RepId;
            // Owner stays null for a revision without one; otherwise the name is resolved through
            // ApiOwner.
            if (revInfo.Owner != null)
            {
                Owner = new ApiOwner(revInfo.Owner);
            }
        }

        public long Id { get; set; }

        public long ParentId { get; set; }

        public long ItemId { get; set; }

        public string Type { get; set; }

        public long Size { get; set; }

        public string Hash { get; set; }

        public long BranchId { get; set; }

        public long ChangesetId { get; set; }

        public bool IsCheckedOut { get; set; }

        public DateTime CreationDate { get; set; }

        public RepId RepositoryId { get; set; }

        public ApiOwner Owner { get; set; }

        /// <summary>
        /// Maps the four known revision types to lowercase names, for example enTextFile to text.
        /// Any other value becomes unknown.
        /// </summary>
        public static string GetReadableRevisionType(Codice.CM.Common.EnumRevisionType type)
        {
            switch (type)
            {
                case Codice.CM.Common.EnumRevisionType.enBinaryFile: return "binary";
                case Codice.CM.Common.EnumRevisionType.enDirectory: return "directory";
                case Codice.CM.Common.EnumRevisionType.enTextFile: return "text";
                case Codice.CM.Common.EnumRevisionType.enSymLink: return "symlink";
                default: return "unknown";
            }
        }
    }
}
