/*
 * Represents a changeset for API output. The parameterless constructor marks an unset changeset
 * with Id -1 and DateTime.MinValue. The other constructor copies fields from a ChangesetInfo and
 * nests the branch and the owner only when they are given.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Codice.CM.Common;

namespace Codice.Client.Api.Model
{
    public class ApiChangeset
    {
        public long Id { get; set; }
        public long ParentId { get; set; }
        public string Comment { get; set; }
        public DateTime CreationDate { get; set; }
        public Guid Guid { get; set; }
        public ApiBranch Branch { get; set; }
        public ApiOwner Owner { get; set; }
        public ApiRepository Repository { get; set; }

        public ApiChangeset()
        {
            Id = -1;
            Comment = null;
            CreationDate = DateTime.MinValue;
            Guid = Guid.Empty;
            Owner = null;
            Repository = null;
        }

        public ApiChangeset(
            ChangesetInfo csetInfo,
            BranchInfo branchInfo,
            RepositoryInfo repInfo)
        {
            Id = csetInfo.ChangesetId;
            ParentId = csetInfo.ParentId;
            Comment = csetInfo.Comment;
            CreationDate = csetInfo.UtcTimeStamp;
            Guid = csetInfo.GUID;

            // The branch is built with the same repInfo, so the repository appears both here and
            // inside Branch.
            if (branchInfo != null)
                Branch = new ApiBranch(branchInfo, repInfo);

            if (csetInfo.Owner != null)
                Owner = new ApiOwner(csetInfo.Owner);

            // Repository is always built, even when branchInfo or the owner is missing.
            Repository = new ApiRepository(repInfo);
        }
    }
}
