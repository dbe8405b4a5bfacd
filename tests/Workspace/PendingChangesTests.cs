/*
 * Three tests, each on its own repository with the cs:1 layout from NewCheckedInWorkspace: a.txt
 * plus src/main.c and src/readme.md. The first makes pending changes with cm, checks status and
 * fileinfo, checks them in and checks their effect on a second workspace after update. The other
 * two change the workspace in other ways, through a cloaked.conf file or a folder move made only
 * on disk, and check files or status output.
 */
using System.IO;
using Xunit;

using Codice.Tests.Server;

namespace Codice.Tests.Workspace
{
    /// <summary>
    /// cm co, mv, rm, status and fileinfo show the pending changes; their checkin reaches another
    /// workspace on update.
    /// </summary>
    [Collection("RepositoryServer")]
    public class PendingChangesTests
    {
        public PendingChangesTests(RepositoryServerFixture fixture)
        {
            mFixture = fixture;
        }

        [Fact]
        public void CheckedOutMovedAndRemovedItemsAreCheckedIn()
        {
            string wk = WorkspaceRun.NewCheckedInWorkspace(mFixture, "wt_pend", "wk_pend1");
            // The second workspace is brought to cs:1 before any change is made, so its later
            // update only brings in the new checkin.
            string other = WorkspaceRun.NewWorkspace(mFixture, "wt_pend", "wk_pend2", false);
            WorkspaceRun.Ok(mFixture, other, "update");

            WorkspaceRun.Ok(mFixture, wk, "co", "a.txt");
            File.AppendAllText(Path.Combine(wk, "a.txt"), "more\n");
            WorkspaceRun.Ok(mFixture, wk, "mv", "src/readme.md", "README.md");
            WorkspaceRun.Ok(mFixture, wk, "rm", "src/main.c");

            string status = WorkspaceRun.Ok(mFixture, wk, "status");
            // status shows a move as "old -> new" with forward slashes.
            Assert.Contains("src/readme.md -> README.md", status);
            Assert.Contains("src/main.c", status);
            Assert.Contains("Status: checked-out", WorkspaceRun.Ok(mFixture, wk, "fileinfo", "a.txt"));

            // The checkin must create cs:2, since NewCheckedInWorkspace's checkin made cs:1.
            Assert.Contains("Created changeset cs:2@br:/main@wt_pend@" + mFixture.Address,
                WorkspaceRun.Ok(mFixture, wk, "ci", "-c", "second"));
            // Once checked in, the move no longer appears as a pending change.
            Assert.DoesNotContain("README.md", WorkspaceRun.Ok(mFixture, wk, "status"));

            WorkspaceRun.Ok(mFixture, other, "update");
            Assert.Equal("hello\nworld\nmore\n", File.ReadAllText(Path.Combine(other, "a.txt")));
            Assert.Equal("readme\n", File.ReadAllText(Path.Combine(other, "README.md")));
            Assert.False(File.Exists(Path.Combine(other, "src", "main.c")));
            Assert.False(File.Exists(Path.Combine(other, "src", "readme.md")));
        }

        [Fact]
        public void RmOfACloakedFolderAndAFileDeletesTheFileOnly()
        {
            string wk = WorkspaceRun.NewCheckedInWorkspace(mFixture, "wt_cloak", "wk_cloak");
            // cloaked.conf lists /src as the path to cloak.
            File.WriteAllText(Path.Combine(wk, "cloaked.conf"), "/src\n");

            // The exit code is not checked; the test only looks at what happens on disk.
            WorkspaceRun.Cm(mFixture, wk, "rm", "src", "a.txt");

            Assert.False(File.Exists(Path.Combine(wk, "a.txt")));
            Assert.True(File.Exists(Path.Combine(wk, "src", "main.c")));
        }

        [Fact]
        public void AFileRewrittenInAFolderMovedOnDiskShowsItsNewSize()
        {
            string wk = WorkspaceRun.NewCheckedInWorkspace(mFixture, "wt_dirmv", "wk_dirmv");
            // The folder is moved and main.c rewritten on disk only, so cm status has to notice
            // both changes itself.
            Directory.Move(Path.Combine(wk, "src"), Path.Combine(wk, "core"));
            File.WriteAllText(Path.Combine(wk, "core", "main.c"), "something else entirely\n");

            string status = WorkspaceRun.Ok(mFixture, wk, "status", "-p=50");
            Assert.Contains("src -> core", status);
            // "something else entirely\n" is 9 + 1 + 4 + 1 + 8 + 1 = 24 bytes, and only the status
            // line that mentions core/main.c is checked for that size.
            Assert.Contains("24 bytes", System.Array.Find(status.Split('\n'), l => l.Contains("core/main.c")));
        }

        readonly RepositoryServerFixture mFixture;
    }
}
