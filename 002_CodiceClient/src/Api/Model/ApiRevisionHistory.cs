/*
 * One entry of an item's revision history for the API, copied from a history revision and its
 * branch. Navigation links can then be added from the incoming request.
 */
using System;
using System.ComponentModel.DataAnnotations;

using Codice.CM.Common;

using Microsoft.AspNetCore.Http;

namespace Codice.Client.Api.Model
{
    public class ApiRevisionHistory
    {
        public ApiRevisionHistory()
        {
        }

        public ApiRevisionHistory(
            Codice.CM.Common.HistoryRevision revision,
            Codice.CM.Common.HistoryBranch branch,
            string repName)
        {
            RevisionId = revision.Id;
            // The type reuses ApiRevision's readable mapping, so history and revision models name
            // types alike.
            Type = ApiRevision.GetReadableRevisionType(revision.Type);
            CreationDate = revision.UtcTimeStamp;
            Comment = revision.Comment;
            Owner = new ApiOwner(revision.Owner);
            ChangesetId = revision.ChangeSet;
            BranchName = branch.Name;
            RepositoryName = repName;
        }

        public void BuildUris(HttpRequest request)
        {
            // Without a repository name no link is built, and all four links stay null.
            if (string.IsNullOrEmpty(RepositoryName))
                return;

            // RepositoryLink is built first because the other three links extend it. For
            // repository repo, revision 7 and changeset 3, they end in /repos/repo/revisions/7 and
            // /repos/repo/changesets/3.
            RepositoryLink = string.Format(
                "{0}://{1}/api/v1/repos/{2}",
                request.Scheme, request.Host, RepositoryName);
            RevisionLink = string.Format(
                "{0}/revisions/{1}",
                RepositoryLink, RevisionId);
            ChangesetLink = string.Format(
                "{0}/changesets/{1}",
                RepositoryLink, ChangesetId);
            // BranchName is appended right after branches with no separator, so a name of /main
            // gives /repos/repo/branches/main.
            BranchLink = string.Format(
                "{0}/branches{1}",
                RepositoryLink, BranchName);
        }

        public long RevisionId { get; set; }
        public string Type { get; set; }
        public ApiOwner Owner { get; set; }
        public DateTime CreationDate { get; set; }
        public string Comment { get; set; }
        public string RevisionLink { get; set; }
        public long ChangesetId { get; set; }
        public string ChangesetLink { get; set; }
        public string BranchName { get; set; }
        public string BranchLink { get; set; }
        public string RepositoryName { get; set; }
        public string RepositoryLink { get; set; }
    }
}
