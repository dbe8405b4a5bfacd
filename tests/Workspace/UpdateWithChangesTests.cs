/*
 * Checks that cm update in a workspace with a checked-out file brings in a change made elsewhere
 * and leaves the local edit alone. wk1 changes a.txt in changeset 2 while wk2 edits b.txt. After
 * wk2's update, a.txt has the new content and b.txt still has the local text and is still checked
 * out.
 */
using System.IO;
using Xunit;

using Codice.Tests.Server;

namespace Codice.Tests.Workspace
{
    /// <summary>
    /// cm update in a workspace with a checked-out file: the update runs as a merge of the
    /// incoming changes and the server's diff with the workspace's changes keeps the checkout.
    /// </summary>
    [Collection("RepositoryServer")]
    public class UpdateWithChangesTests
    {
        public UpdateWithChangesTests(RepositoryServerFixture fixture)
        {
            mFixture = fixture;
        }

        [Fact]
        public void UpdateKeepsTheCheckedOutFile()
        {
            string wk1 = WorkspaceRun.NewWorkspace(mFixture, "wt_upd", "wk_upd1", true);
            File.WriteAllText(Path.Combine(wk1, "a.txt"), "a\n");
            File.WriteAllText(Path.Combine(wk1, "b.txt"), "b\n");
            WorkspaceRun.Ok(mFixture, wk1, "add", "a.txt", "b.txt");
            WorkspaceRun.Ok(mFixture, wk1, "ci", "-c", "first");
            string wk2 = WorkspaceRun.NewWorkspace(mFixture, "wt_upd", "wk_upd2", false);
            // wk2 is brought to changeset 1 before either side changes anything.
            WorkspaceRun.Ok(mFixture, wk2, "update");

            WorkspaceRun.Ok(mFixture, wk1, "co", "a.txt");
            File.WriteAllText(Path.Combine(wk1, "a.txt"), "a2\n");
            WorkspaceRun.Ok(mFixture, wk1, "ci", "-c", "second");
            // The two workspaces change different files, so the update has nothing to conflict on.
            WorkspaceRun.Ok(mFixture, wk2, "co", "b.txt");
            File.WriteAllText(Path.Combine(wk2, "b.txt"), "local\n");

            WorkspaceRun.Ok(mFixture, wk2, "update");
            Assert.Equal("a2\n", File.ReadAllText(Path.Combine(wk2, "a.txt")));
            // The local edit to b.txt is not overwritten by the update.
            Assert.Equal("local\n", File.ReadAllText(Path.Combine(wk2, "b.txt")));
            string status = WorkspaceRun.Ok(mFixture, wk2, "status");
            // The workspace moves to the head, changeset 2, even with a checkout pending.
            Assert.Contains("(cs:2 - head)", status);
            // b.txt is still listed as a changed checkout after the update.
            Assert.Matches("Checked out \\(changed\\).*b.txt", status);
        }

        readonly RepositoryServerFixture mFixture;
    }
}
