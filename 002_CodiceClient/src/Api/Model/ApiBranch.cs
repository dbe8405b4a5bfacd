/*
 * Defines the request body for creating a branch and the record that describes an existing one.
 * ApiNewBranch uses data-annotation attributes to reject names containing reserved characters and
 * to check OriginType against a pattern naming changeset, label and branch. Origin is read as a
 * changeset id only when it parses as a whole number. ApiBranch copies fields from a BranchInfo
 * and wraps the owner and repository in their own API types when they are present.
 */
using System;
using System.ComponentModel.DataAnnotations;

using Codice.CM.Common;

namespace Codice.Client.Api.Model
{
    public class ApiNewBranch
    {
        [Required]
        [RegularExpression("^[^@#/:\"?']+$", ErrorMessage = "New branch names cannot contain any of these characters: @#/:\"?'")]
        public string Name { get; set; }

        [Required]
        public string Origin { get; set; }

        [Required]
        [RegularExpression("^(changeset)|(label)|(branch)$", ErrorMessage = "Origin type must be one of [changeset, label, branch]")]
        public string OriginType { get; set; }

        public string Comment { get; set; }

        public bool TopLevel { get; set; }

        /// <summary>
        /// Returns -1 when Origin is null or not a whole number, such as a label or branch name;
        /// "123" gives 123.
        /// </summary>
        public long GetOriginChangesetId()
        {
            long changesetId;
            if (!long.TryParse(Origin, out changesetId))
                return -1;

            return changesetId;
        }
    }

    public class ApiBranch
    {
        [Required]
        public string Name { get; set; }
        public long Id { get; set; }
        public long ParentId { get; set; }
        public Guid Guid { get; set; }
        public long LastChangeset { get; set; }
        public string Comment { get; set; }
        public DateTime CreationDate { get; set; }
        public ApiOwner Owner { get; set; }

        public ApiRepository Repository { get; set; }

        /// <summary>
        /// Starts with the sentinel ids from ObjectInfo and ChangesetInfo. CreationDate keeps
        /// DateTime's default.
        /// </summary>
        public ApiBranch()
        {
            Name = null;
            Id = ObjectInfo.NewItemId;
            ParentId = ObjectInfo.NewItemId;
            LastChangeset = ChangesetInfo.UNASSIGNED_CHANGESET;
            Guid = Guid.Empty;
            Comment = null;
            Owner = null;
            Repository = null;
        }

        public ApiBranch(
            BranchInfo branchInfo,
            RepositoryInfo repInfo)
        {
            Name = branchInfo.BranchName;
            Id = branchInfo.BranchId;
            ParentId = branchInfo.ParentBranch;
            Guid = branchInfo.GUID;
            LastChangeset = branchInfo.Changeset;
            Comment = branchInfo.Comment;
            CreationDate = branchInfo.UtcTimeStamp;

            // Owner and Repository stay null when the source does not supply them.
            if (branchInfo.Owner != null)
                Owner = new ApiOwner(branchInfo.Owner);

            if (repInfo != null)
                Repository = new ApiRepository(repInfo);
        }
    }
}
