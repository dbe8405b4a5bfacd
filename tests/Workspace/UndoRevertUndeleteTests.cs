/*
 * Three tests, each on its own repository seeded by NewCheckedInWorkspace. The first chains undo,
 * revert and undelete in one workspace, checking each file's content on disk after every step and
 * checking each result in. It then checks the final contents from a fresh workspace. The second
 * expects undelete to be refused next to an xlink, and the third expects undo --added to remove a
 * file that a merge added.
 */
using System.IO;
using Xunit;

using Codice.Tests.Server;

namespace Codice.Tests.Workspace
{
    /// <summary>
    /// cm undo of a checkout, cm revert of a file to an earlier changeset, cm undelete of a
    /// removed file; the reverted and undeleted contents are checked in.
    /// </summary>
    [Collection("RepositoryServer")]
    public class UndoRevertUndeleteTests
    {
        public UndoRevertUndeleteTests(RepositoryServerFixture fixture)
        {
            mFixture = fixture;
        }

        [Fact]
        public void ChangesAreUndoneAndEarlierContentsComeBack()
        {
            string wk = WorkspaceRun.NewCheckedInWorkspace(mFixture, "wt_undo", "wk_undo");
            string file = Path.Combine(wk, "a.txt");

            WorkspaceRun.Ok(mFixture, wk, "co", "a.txt");
            File.AppendAllText(file, "junk\n");
            WorkspaceRun.Ok(mFixture, wk, "undo", "a.txt");
            // Undoing the checkout puts back cs:1's content and drops the appended junk.
            Assert.Equal("hello\nworld\n", File.ReadAllText(file));

            File.WriteAllText(file, "v2\n");
            // This checkin makes cs:2 with "v2", so the revert below to cs:1 has a later revision
            // to go back from.
            WorkspaceRun.Ok(mFixture, wk, "ci", "-c", "v2", "--applychanged");
            WorkspaceRun.Ok(mFixture, wk, "revert", "a.txt#cs:1");
            Assert.Equal("hello\nworld\n", File.ReadAllText(file));
            // The reverted content becomes cs:3, and removing readme.md below makes cs:4.
            WorkspaceRun.Ok(mFixture, wk, "ci", "-c", "reverted");

            WorkspaceRun.Ok(mFixture, wk, "rm", "src/readme.md");
            WorkspaceRun.Ok(mFixture, wk, "ci", "-c", "removed");
            // The revision is taken by its server path at cs:1, because after the removal the item
            // is no longer in the workspace.
            WorkspaceRun.Ok(mFixture, wk, "undelete", "rev:serverpath:/src/readme.md#cs:1", "src/readme.md");
            Assert.Equal("readme\n", File.ReadAllText(Path.Combine(wk, "src", "readme.md")));
            WorkspaceRun.Ok(mFixture, wk, "ci", "-c", "undeleted");

            // The new workspace only reads what was checked in, so its files show that the revert
            // and the undelete were both stored.
            string other = WorkspaceRun.NewWorkspace(mFixture, "wt_undo", "wk_undo2", false);
            WorkspaceRun.Ok(mFixture, other, "update");
            Assert.Equal("hello\nworld\n", File.ReadAllText(Path.Combine(other, "a.txt")));
            Assert.Equal("readme\n", File.ReadAllText(Path.Combine(other, "src", "readme.md")));
        }

        [Fact]
        public void UndeleteOfAnItemStillLoadedIsRefusedBesideAnXlink()
        {
            // The library repository gets a workspace but no checkin, so the xlink below points at
            // its cs:0.
            WorkspaceRun.NewWorkspace(mFixture, "wt_undel_lib", "wk_undel_lib", true);
            string wk = WorkspaceRun.NewCheckedInWorkspace(mFixture, "wt_undel_app", "wk_undel_app");
            // An xlink named after the first folder of the workspace's own path on disk.
            string firstFolder = wk.Split('/', System.StringSplitOptions.RemoveEmptyEntries)[0];
            WorkspaceRun.Ok(mFixture, wk, "xlink", firstFolder, "/", "cs:0@wt_undel_lib@" + mFixture.Address);
            WorkspaceRun.Ok(mFixture, wk, "ci", "-c", "xlink", "--all");
            WorkspaceRun.Ok(mFixture, wk, "update");

            (int code, string output) = WorkspaceRun.Cm(mFixture, wk, "undelete", "rev:serverpath:/a.txt#cs:1", "b.txt");
            Assert.True(code != 0, output);
            Assert.False(File.Exists(Path.Combine(wk, "b.txt")));
        }

        [Fact]
        public void UndoAddedUndoesAFileCopiedByAMerge()
        {
            string wk = WorkspaceRun.NewCheckedInWorkspace(mFixture, "wt_undocp", "wk_undocp");
            WorkspaceRun.Ok(mFixture, wk, "br", "create", "main/task1");
            WorkspaceRun.Ok(mFixture, wk, "switch", "main/task1");
            File.WriteAllText(Path.Combine(wk, "new.txt"), "new\n");
            WorkspaceRun.Ok(mFixture, wk, "add", "new.txt");
            WorkspaceRun.Ok(mFixture, wk, "ci", "-c", "new");
            WorkspaceRun.Ok(mFixture, wk, "switch", "main");
            // The merge brings new.txt from main/task1 into main as a pending added item, without
            // a checkin.
            WorkspaceRun.Ok(mFixture, wk, "merge", "main/task1", "--merge");

            WorkspaceRun.Ok(mFixture, wk, "undo", "--added");
            // After undo --added, new.txt must no longer be listed as a pending change.
            Assert.DoesNotContain("new.txt", WorkspaceRun.Ok(mFixture, wk, "status"));
        }

        readonly RepositoryServerFixture mFixture;
    }
}
