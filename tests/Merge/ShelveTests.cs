/*
 * Shelves workspace changes on the shared repository server and checks that undoing them restores
 * the checked-in state, that applying the shelve brings the changed and added files back, and that
 * a deleted shelve can no longer be applied. A second test applies a shelve with --dontcheckout
 * and checks that status still shows the file as replaced.
 */
using System.IO;
using Xunit;

using Codice.Tests.Server;
using Codice.Tests.Workspace;

namespace Codice.Tests.Merge
{
    /// <summary>
    /// cm shelveset create, apply and delete against the stand-in server.
    /// </summary>
    [Collection("RepositoryServer")]
    public class ShelveTests
    {
        public ShelveTests(RepositoryServerFixture fixture)
        {
            mFixture = fixture;
        }

        [Fact]
        public void AShelveKeepsTheChangesUntilItIsAppliedOrDeleted()
        {
            string wk = MergeCm.NewWorkspace(mFixture, "sh_rep");
            MergeCm.Write(wk, "a.txt", "shelved\n");
            MergeCm.Write(wk, "new.txt", "new\n");
            WorkspaceRun.Ok(mFixture, wk, "add", "new.txt");
            // --all takes the edit of a.txt together with the added new.txt; sh:1 is the first
            // shelve of the new repository.
            Assert.Contains("Created shelve sh:1@sh_rep",
                WorkspaceRun.Ok(mFixture, wk, "shelveset", "create", "-c", "wip", "--all"));

            WorkspaceRun.Ok(mFixture, wk, "undo", "-r", ".");
            // The file is deleted so that its content after apply can only come from the shelve.
            File.Delete(Path.Combine(wk, "new.txt"));
            Assert.Equal("line1\nline2\nline3\n", File.ReadAllText(Path.Combine(wk, "a.txt")));
            // status shows the workspace back at cs:1, the head of its branch.
            Assert.Contains("(cs:1 - head)", WorkspaceRun.Ok(mFixture, wk, "status"));

            Assert.Contains("Add to apply: /new.txt#sh:1", WorkspaceRun.Ok(mFixture, wk, "shelveset", "apply", "sh:1"));
            Assert.Equal("shelved\n", File.ReadAllText(Path.Combine(wk, "a.txt")));
            Assert.Equal("new\n", File.ReadAllText(Path.Combine(wk, "new.txt")));

            WorkspaceRun.Ok(mFixture, wk, "shelveset", "delete", "sh:1");
            (int code, string output) = WorkspaceRun.Cm(mFixture, wk, "shelveset", "apply", "sh:1");
            Assert.NotEqual(0, code);
            Assert.Contains("shelve 1 does not exist", output);
        }

        [Fact]
        public void AShelveAppliedWithoutCheckoutRecordsItsRevisions()
        {
            string wk = MergeCm.NewWorkspace(mFixture, "sh_nocheckout");
            MergeCm.Write(wk, "a.txt", "shelved\n");
            WorkspaceRun.Ok(mFixture, wk, "shelveset", "create", "-c", "wip", "--all");
            WorkspaceRun.Ok(mFixture, wk, "undo", "-r", ".");

            // --dontcheckout writes the shelved content without checking the file out.
            WorkspaceRun.Ok(mFixture, wk, "shelveset", "apply", "sh:1", "--dontcheckout");
            Assert.Equal("shelved\n", File.ReadAllText(Path.Combine(wk, "a.txt")));
            // The workspace records the shelved revision, as it does when applied with checkout.
            Assert.Contains("Replaced", WorkspaceRun.Ok(mFixture, wk, "status"));
        }

        readonly RepositoryServerFixture mFixture;
    }
}
