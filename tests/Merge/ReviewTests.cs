/*
 * Drives the codereview and mergerequest commands through cm against the shared repository server
 * and reads their effects back with cm find. Each test passes the id that the create command
 * prints, trimmed of its line end, to every later edit, comment and delete, and comment add
 * likewise prints the guid that reply, edit and delete take. Both tests end by deleting their
 * object and checking that find reports no results.
 */
using Xunit;

using Codice.Tests.Server;
using Codice.Tests.Workspace;

namespace Codice.Tests.Merge
{
    /// <summary>
    /// cm codereview and cm mergerequest: create, edit, comments and replies, reviewers and their
    /// status, delete, against the stand-in server.
    /// </summary>
    [Collection("RepositoryServer")]
    public class ReviewTests
    {
        public ReviewTests(RepositoryServerFixture fixture)
        {
            mFixture = fixture;
        }

        [Fact]
        public void ACodeReviewTakesCommentsAndReviewers()
        {
            string wk = MergeCm.NewWorkspace(mFixture, "cr_rep");
            WorkspaceRun.Ok(mFixture, wk, "br", "create", "br:/main/task1");
            string id = WorkspaceRun.Ok(mFixture, wk, "codereview", "br:/main/task1", "Review task1").Trim();
            WorkspaceRun.Ok(mFixture, wk, "codereview", "-e", id, "--title=Task1 review");

            string guid = WorkspaceRun.Ok(mFixture, wk, "codereview", "comment", "add", id, "-c", "Looks fine").Trim();
            WorkspaceRun.Ok(mFixture, wk, "codereview", "comment", "reply", guid, "-c", "Thanks");
            WorkspaceRun.Ok(mFixture, wk, "codereview", "comment", "edit", guid, "-c", "Looks fine to me");
            // Replies are found by the review id too, so both the edited comment and its reply
            // appear in one query.
            string comments = WorkspaceRun.Ok(mFixture, wk, "find", "changereviewcomment", "where", "reviewid=" + id);
            Assert.Contains("Looks fine to me", comments);
            Assert.Contains("Thanks", comments);

            WorkspaceRun.Ok(mFixture, wk, "codereview", "reviewer", "add", id, "--users=alice");
            WorkspaceRun.Ok(mFixture, wk, "codereview", "review", id, "--reviewed");
            Assert.Matches("alice Reviewed", WorkspaceRun.Ok(mFixture, wk, "codereview", "reviewer", "list", id));
            // Assert.Matches takes a regular expression, so the quotes are literal and the pattern
            // must meet the find review columns in this order.
            Assert.Matches("Status Reviewed alice \"Task1 review\" Branch", WorkspaceRun.Ok(mFixture, wk, "find", "review"));

            WorkspaceRun.Ok(mFixture, wk, "codereview", "comment", "delete", guid);
            // Deleting the comment leaves no comments for the review, so its reply is gone as
            // well.
            Assert.Contains("Total results: 0", WorkspaceRun.Ok(mFixture, wk, "find", "changereviewcomment", "where", "reviewid=" + id));
            WorkspaceRun.Ok(mFixture, wk, "codereview", "-d", id);
            Assert.Contains("Total results: 0", WorkspaceRun.Ok(mFixture, wk, "find", "review"));
        }

        [Fact]
        public void AMergeRequestHasItsDestinationAndStatus()
        {
            string wk = MergeCm.NewWorkspace(mFixture, "mr_rep");
            WorkspaceRun.Ok(mFixture, wk, "br", "create", "br:/main/task1");
            WorkspaceRun.Ok(mFixture, wk, "br", "create", "br:/main/rel");
            string id = WorkspaceRun.Ok(mFixture, wk, "mergerequest", "create", "br:/main/task1",
                "Merge task1", "--destination=br:/main").Trim();
            // The trailing \s makes the destination exactly br:/main, not a longer branch name
            // that starts with it.
            Assert.Matches("MergeRequestStatus Open .* \"Merge task1\" .* br:/main\\s", WorkspaceRun.Ok(mFixture, wk, "find", "mergerequest"));

            WorkspaceRun.Ok(mFixture, wk, "mergerequest", "edit", id, "--title=Task1 to rel", "--destination=br:/main/rel");
            WorkspaceRun.Ok(mFixture, wk, "mergerequest", "comment", "add", id, "-c", "please rebase");
            // The merged status is given together with a merge changeset, here cs:1, the first
            // checkin made by MergeCm.NewWorkspace.
            WorkspaceRun.Ok(mFixture, wk, "mergerequest", "edit", id, "--mergerequeststatus=merged", "--mergechangeset=cs:1");
            Assert.Matches("MergeRequestStatus Merged .* \"Task1 to rel\" .* br:/main/rel", WorkspaceRun.Ok(mFixture, wk, "find", "mergerequest"));
            // Comments on a merge request are found with the same reviewid filter used for code
            // reviews.
            Assert.Contains("please rebase", WorkspaceRun.Ok(mFixture, wk, "find", "changereviewcomment", "where", "reviewid=" + id));

            WorkspaceRun.Ok(mFixture, wk, "mergerequest", "delete", id);
            Assert.Contains("Total results: 0", WorkspaceRun.Ok(mFixture, wk, "find", "mergerequest"));
        }

        readonly RepositoryServerFixture mFixture;
    }
}
