/*
 * Label data shaped for the REST API. One constructor fills every field with empty markers for
 * deserialization. The other copies a label's marker data and wraps its branch, repository and
 * owner in their own API models.
 */
using System;
using System.ComponentModel.DataAnnotations;

using Codice.CM.Common;

using Codice.Client.Common;

namespace Codice.Client.Api.Model
{
    public class ApiLabel
    {

        //Helper constructor for deserialization
        public ApiLabel()
        {
            // Id and Changeset start at -1 and CreationDate at DateTime.MinValue when a body omits
            // them.
            Name = null;
            Id = -1;
            Changeset = -1;
            Branch = null;
            Comment = null;
            CreationDate = DateTime.MinValue;
            Repository = null;
            Owner = null;
        }

        public ApiLabel(
            Codice.CM.Common.MarkerInfo label,
            Codice.CM.Common.BranchInfo branchInfo,
            Codice.CM.Common.RepositoryInfo repInfo)
        {
            Name = label.Name;
            Id = label.Id;
            Changeset = label.Changeset;

            // Branch stays null when no branch info is given. The repository is always wrapped,
            // and CreationDate takes the label's UTC timestamp.
            if (branchInfo != null)
            {
                Branch = new ApiBranch(branchInfo, repInfo);
            }
            Comment = label.Comment;
            CreationDate = label.UtcTimeStamp;
            Repository = new ApiRepository(repInfo);
            if (repInfo.Owner != null)
            {
                Owner = new ApiOwner(label.Owner);
            }
        }

        [Required]
        public string Name { get; set; }

        public long Id { get; set; }

        public long Changeset { get; set; }

        public string Comment { get; set; }

        public DateTime CreationDate { get; set; }

        public ApiBranch Branch { get; set; }

        public ApiOwner Owner { get; set; }

        public ApiRepository Repository { get; set; }
    }
}
