/*
 * Tests run the cm program in pairs of workspaces that share one repository on the fixture's
 * server. The full workspace comes from NewCheckedInWorkspace, which creates the repository and
 * checks in a.txt, src/main.c and src/readme.md as cs:1. The partial one is created afterwards
 * with createRep false and configured to load only /a.txt. Each test then moves changes between
 * the two through checkin, update, shelve or switch, and checks the files on disk, the command
 * output or the exit code. Each test uses its own repository name, so the tests never share
 * changesets through the common server.
 */
using System.IO;
using Xunit;

using Codice.Tests.Server;

namespace Codice.Tests.Workspace
{
    /// <summary>
    /// cm partial configure loads only the paths asked for; partial checkin and update exchange
    /// changes with a full workspace.
    /// </summary>
    [Collection("RepositoryServer")]
    public class PartialTests
    {
        /// <summary>
        /// xUnit passes in the fixture shared by every class in the "RepositoryServer" collection,
        /// so all of them use one server and one HOME.
        /// </summary>
        public PartialTests(RepositoryServerFixture fixture)
        {
            mFixture = fixture;
        }

        [Fact]
        public void APartialWorkspaceLoadsChecksInAndUpdatesItsPaths()
        {
            string full = WorkspaceRun.NewCheckedInWorkspace(mFixture, "wt_part", "wk_part1");
            // Passing false relies on the previous line having created wt_part; creating this
            // workspace first would point it at a repository that does not exist.
            string partial = WorkspaceRun.NewWorkspace(mFixture, "wt_part", "wk_part2", false);

            // Only the path after "+" is loaded, so src, which was checked in beside a.txt, must
            // stay off disk.
            WorkspaceRun.Ok(mFixture, partial, "partial", "configure", "+/a.txt");
            Assert.True(File.Exists(Path.Combine(partial, "a.txt")));
            Assert.False(Directory.Exists(Path.Combine(partial, "src")));

            // The new file and the checked-out a.txt go into a single partial checkin, so one
            // update of the full workspace should bring both.
            File.WriteAllText(Path.Combine(partial, "new.txt"), "partial\n");
            WorkspaceRun.Ok(mFixture, partial, "partial", "add", "new.txt");
            WorkspaceRun.Ok(mFixture, partial, "partial", "co", "a.txt");
            File.AppendAllText(Path.Combine(partial, "a.txt"), "from partial\n");
            WorkspaceRun.Ok(mFixture, partial, "partial", "checkin", "-c", "partial");

            WorkspaceRun.Ok(mFixture, full, "update");
            // The expected text is cs:1's "hello\nworld\n" followed by the line appended in the
            // partial workspace.
            Assert.Equal("hello\nworld\nfrom partial\n", File.ReadAllText(Path.Combine(full, "a.txt")));
            Assert.Equal("partial\n", File.ReadAllText(Path.Combine(full, "new.txt")));

            // a.txt is rewritten without a co first, and the checkin below runs with
            // --applychanged.
            File.WriteAllText(Path.Combine(full, "a.txt"), "from full\n");
            WorkspaceRun.Ok(mFixture, full, "ci", "-c", "full", "--applychanged");
            WorkspaceRun.Ok(mFixture, partial, "partial", "update");
            Assert.Equal("from full\n", File.ReadAllText(Path.Combine(partial, "a.txt")));
            // The update must bring the new content of a.txt without loading src, even though head
            // contains it.
            Assert.False(Directory.Exists(Path.Combine(partial, "src")));
        }

        [Fact]
        public void APartialCheckinOfAMoveThatHeadAlreadyHasIsReported()
        {
            string full = WorkspaceRun.NewCheckedInWorkspace(mFixture, "wt_part_mv", "wk_part_mv1");
            string partial = WorkspaceRun.NewWorkspace(mFixture, "wt_part_mv", "wk_part_mv2", false);
            WorkspaceRun.Ok(mFixture, partial, "partial", "configure", "+/a.txt");

            // Head gets the a.txt to b.txt move first, so the partial workspace's identical local
            // move becomes a duplicate.
            WorkspaceRun.Ok(mFixture, full, "mv", "a.txt", "b.txt");
            WorkspaceRun.Ok(mFixture, full, "ci", "-c", "moved in full");

            WorkspaceRun.Ok(mFixture, partial, "partial", "mv", "a.txt", "b.txt");
            (int code, string output) = WorkspaceRun.Cm(
                mFixture, partial, "partial", "checkin", "-c", "same move");
            // The partial checkin is expected to fail, and its output has to name the conflict at
            // the destination.
            Assert.NotEqual(0, code);
            Assert.Contains("already loaded in the destination", output);
        }

        [Fact]
        public void APartialUpdateAddsANewItemAtTheNameThatALocalMoveLeft()
        {
            // a.txt alone, so that loading it loads its whole parent and head's new items come in.
            string full = WorkspaceRun.NewWorkspace(mFixture, "wt_part_ms", "wk_part_ms1", true);
            // Only a.txt is checked in, so cs:1 has no src folder.
            File.WriteAllText(Path.Combine(full, "a.txt"), "old\n");
            WorkspaceRun.Ok(mFixture, full, "add", "a.txt");
            WorkspaceRun.Ok(mFixture, full, "ci", "-c", "first");
            string partial = WorkspaceRun.NewWorkspace(mFixture, "wt_part_ms", "wk_part_ms2", false);
            WorkspaceRun.Ok(mFixture, partial, "partial", "configure", "+/a.txt");

            // In head, a.txt becomes y.txt and a different new item takes the name a.txt.
            WorkspaceRun.Ok(mFixture, full, "mv", "a.txt", "y.txt");
            File.WriteAllText(Path.Combine(full, "a.txt"), "new\n");
            WorkspaceRun.Ok(mFixture, full, "add", "a.txt");
            WorkspaceRun.Ok(mFixture, full, "ci", "-c", "moved and new");

            // The local move to z.txt frees the name a.txt, so the update should place head's new
            // a.txt there without reporting a change already at that path.
            WorkspaceRun.Ok(mFixture, partial, "partial", "mv", "a.txt", "z.txt");
            string output = WorkspaceRun.Cm(mFixture, partial, "partial", "update").Item2;
            Assert.DoesNotContain("existing change at 'a.txt'", output);
            Assert.Equal("new\n", File.ReadAllText(Path.Combine(partial, "a.txt")));
        }

        [Fact]
        public void APartialUpdateMovesAFileOverAPrivateOneAndUpdatesItsContent()
        {
            string full = WorkspaceRun.NewCheckedInWorkspace(mFixture, "wt_part_up", "wk_part_up1");
            string partial = WorkspaceRun.NewWorkspace(mFixture, "wt_part_up", "wk_part_up2", false);
            WorkspaceRun.Ok(mFixture, partial, "partial", "configure", "+/a.txt");

            WorkspaceRun.Ok(mFixture, full, "mv", "a.txt", "b.txt");
            File.WriteAllText(Path.Combine(full, "b.txt"), "moved and changed\n");
            WorkspaceRun.Ok(mFixture, full, "ci", "-c", "moved", "--all");

            // b.txt is only written to disk, never added, so it is a private file lying where the
            // incoming move wants to put its file.
            File.WriteAllText(Path.Combine(partial, "b.txt"), "private\n");
            WorkspaceRun.Ok(mFixture, partial, "partial", "update");
            // After the update, b.txt must hold the moved revision's new content rather than the
            // private text.
            Assert.Equal("moved and changed\n", File.ReadAllText(Path.Combine(partial, "b.txt")));
        }

        [Fact]
        public void APartialShelveApplyReportsTheItemThatCannotBeApplied()
        {
            string wk = WorkspaceRun.NewCheckedInWorkspace(mFixture, "wt_part_sh", "wk_part_sh1");
            string partial = WorkspaceRun.NewWorkspace(mFixture, "wt_part_sh", "wk_part_sh2", false);
            WorkspaceRun.Ok(mFixture, partial, "partial", "configure", "+/a.txt");
            // The shelve holds a new directory d containing x.txt; it is the first shelve in
            // wt_part_sh, so the apply below can name it sh:1.
            Directory.CreateDirectory(Path.Combine(partial, "d"));
            File.WriteAllText(Path.Combine(partial, "d", "x.txt"), "x\n");
            WorkspaceRun.Ok(mFixture, partial, "partial", "add", "-R", "d");
            WorkspaceRun.Ok(mFixture, partial, "partial", "shelveset", "create", "-c", "wip");

            string other = WorkspaceRun.NewWorkspace(mFixture, "wt_part_sh", "wk_part_sh3", false);
            WorkspaceRun.Ok(mFixture, other, "partial", "configure", "+/a.txt");
            // A private file named d sits where the shelved directory would go, so the apply is
            // expected to fail and report that the item already exists.
            File.WriteAllText(Path.Combine(other, "d"), "private\n");
            (int code, string output) = WorkspaceRun.Cm(
                mFixture, other, "partial", "shelveset", "apply", "sh:1");
            Assert.NotEqual(0, code);
            Assert.Contains("already exists", output);
        }

        [Fact]
        public void AChangeBroughtOverAPartialSwitchWinsItsConflict()
        {
            // Branch /main/b gets a.txt changed to "on b", so the switch below brings in a change
            // that collides with the partial workspace's pending edit.
            string full = WorkspaceRun.NewCheckedInWorkspace(mFixture, "wt_part_sw", "wk_part_sw1");
            WorkspaceRun.Ok(mFixture, full, "br", "create", "/main/b");
            WorkspaceRun.Ok(mFixture, full, "switch", "/main/b");
            File.WriteAllText(Path.Combine(full, "a.txt"), "on b\n");
            WorkspaceRun.Ok(mFixture, full, "ci", "-c", "on b", "--applychanged");

            // A separate HOME is used because WorkspaceRun always runs with fixture.Home, and this
            // test needs its own client.conf.
            string home = mFixture.ConfigureHome(RepositoryServerFixture.User, RepositoryServerFixture.Password);
            string conf = Path.Combine(home, ".plastic4", "client.conf");
            // The setting is inserted just before the closing tag, so it ends up inside the
            // existing ClientConfigData element.
            File.WriteAllText(conf, File.ReadAllText(conf).Replace("</ClientConfigData>",
                "<PendingChangesOnSwitchAction>Shelve</PendingChangesOnSwitchAction></ClientConfigData>"));
            string partial = Directory.CreateTempSubdirectory().FullName;
            // The workspace, configure, co and shelve calls all use the same home, so they all run
            // with the edited client.conf.
            Assert.Equal(0, mFixture.CmAs(home, "wk", "create", "wk_part_sw2", partial, "--repository=wt_part_sw@" + mFixture.Address).Item1);
            Assert.Equal(0, mFixture.CmIn(home, partial, "partial", "configure", "+/a.txt").Item1);
            Assert.Equal(0, mFixture.CmIn(home, partial, "partial", "co", "a.txt").Item1);
            File.WriteAllText(Path.Combine(partial, "a.txt"), "mine\n");
            // An earlier shelve of the same change takes sh:1.
            Assert.Equal(0, mFixture.CmIn(home, partial, "partial", "shelveset", "create", "-c", "wip").Item1);

            // The switch is started as a live process because it waits for an answer on standard
            // input.
            using (System.Diagnostics.Process cm = mFixture.Start(home, partial, "partial", "switch", "br:/main/b"))
            {
                // "2" is the only answer written; closing input afterwards keeps the command from
                // waiting for more.
                cm.StandardInput.WriteLine("2");
                cm.StandardInput.Close();
                string output = cm.StandardOutput.ReadToEnd() + cm.StandardError.ReadToEnd();
                cm.WaitForExit();
                // The combined output is the assertion message, so a failed switch shows what cm
                // printed.
                Assert.True(cm.ExitCode == 0, output);
            }
            // After the switch, the local "mine" must still be in a.txt rather than branch b's "on
            // b".
            Assert.Equal("mine\n", File.ReadAllText(Path.Combine(partial, "a.txt")));
        }

        readonly RepositoryServerFixture mFixture;
    }
}
