/*
 * Checks how switching branches treats workspace content. In the first test, a checkin on a new
 * branch disappears on switching back to /main and returns on switching to the branch again. In
 * the second test, the client is configured to shelve pending changes on switch. The switch then
 * shelves the edited file and restores the checked-in content, and applying the shelve brings the
 * edit back. The second test uses a home folder of its own, so its client.conf edit affects only
 * its own cm runs.
 */
using System.IO;
using Xunit;

using Codice.Tests.Server;

namespace Codice.Tests.Workspace
{
    /// <summary>
    /// cm br create, switch to the new branch, a checkin there, and switch back to /main.
    /// </summary>
    [Collection("RepositoryServer")]
    public class SwitchTests
    {
        public SwitchTests(RepositoryServerFixture fixture)
        {
            mFixture = fixture;
        }

        [Fact]
        public void AChangeOnABranchStaysOnIt()
        {
            string wk = WorkspaceRun.NewCheckedInWorkspace(mFixture, "wt_sw", "wk_sw");
            string file = Path.Combine(wk, "a.txt");

            WorkspaceRun.Ok(mFixture, wk, "br", "create", "/main/task1");
            WorkspaceRun.Ok(mFixture, wk, "switch", "/main/task1");
            // status shows the branch the workspace is on, followed by the repository name.
            Assert.Contains("/main/task1@wt_sw@", WorkspaceRun.Ok(mFixture, wk, "status"));

            File.AppendAllText(file, "task\n");
            // The new changeset is created on the branch, not on /main.
            Assert.Contains("Created changeset cs:2@br:/main/task1@",
                WorkspaceRun.Ok(mFixture, wk, "ci", "-c", "task", "--applychanged"));

            WorkspaceRun.Ok(mFixture, wk, "switch", "/main");
            // Back on /main, a.txt has changeset 1's content without the appended line.
            Assert.Equal("hello\nworld\n", File.ReadAllText(file));
            Assert.Contains("/main@wt_sw@", WorkspaceRun.Ok(mFixture, wk, "status"));

            // The br:-prefixed spec is accepted too, and it brings the branch's line back.
            WorkspaceRun.Ok(mFixture, wk, "switch", "br:/main/task1");
            Assert.Equal("hello\nworld\ntask\n", File.ReadAllText(file));
        }

        [Fact]
        public void ChangesShelvedBeforeASwitchComeBackWithTheShelve()
        {
            // A home of this test's own, whose client.conf it can edit.
            string home = mFixture.ConfigureHome(RepositoryServerFixture.User, RepositoryServerFixture.Password);
            string conf = Path.Combine(home, ".plastic4", "client.conf");
            // The setting is inserted just before the closing root tag, so it lands inside
            // ClientConfigData.
            File.WriteAllText(conf, File.ReadAllText(conf).Replace("</ClientConfigData>",
                "<PendingChangesOnSwitchAction>Shelve</PendingChangesOnSwitchAction></ClientConfigData>"));
            Assert.Equal(0, mFixture.CmAs(home, "repo", "create", mFixture.Address, "wt_shsw").Item1);
            string wk = Directory.CreateTempSubdirectory().FullName;
            // The workspace is created with CmAs; the later calls use CmIn with the workspace
            // folder, where the relative paths such as src are given.
            Assert.Equal(0, mFixture.CmAs(home, "wk", "create", "wk_shsw", wk, "--repository=wt_shsw@" + mFixture.Address).Item1);
            string file = Path.Combine(wk, "src", "main.c");
            Directory.CreateDirectory(Path.Combine(wk, "src"));
            File.WriteAllText(file, "int main;\n");
            Assert.Equal(0, mFixture.CmIn(home, wk, "add", "-R", "src").Item1);
            Assert.Equal(0, mFixture.CmIn(home, wk, "ci", "-c", "first").Item1);
            Assert.Equal(0, mFixture.CmIn(home, wk, "br", "create", "/main/task1").Item1);
            // The checkout and the edit make the pending change that the switch has to deal with.
            Assert.Equal(0, mFixture.CmIn(home, wk, "co", "src/main.c").Item1);
            File.WriteAllText(file, "int main2;\n");

            // The process is started directly because the switch asks a question on standard
            // input.
            using (System.Diagnostics.Process cm = mFixture.Start(home, wk, "switch", "/main/task1"))
            {
                // Answering 1 leads to the shelve asserted below; closing the input leaves cm
                // nothing more to read.
                cm.StandardInput.WriteLine("1");
                cm.StandardInput.Close();
                // Both streams are joined so that the assertion message shows everything cm wrote.
                string output = cm.StandardOutput.ReadToEnd() + cm.StandardError.ReadToEnd();
                cm.WaitForExit();
                Assert.True(cm.ExitCode == 0, output);
                Assert.Contains("Created shelve sh:1@wt_shsw@", output);
            }
            // After the shelve, the file is back at its checked-in content.
            Assert.Equal("int main;\n", File.ReadAllText(file));

            Assert.Equal(0, mFixture.CmIn(home, wk, "switch", "/main").Item1);
            Assert.Equal(0, mFixture.CmIn(home, wk, "shelveset", "apply", "sh:1").Item1);
            // Applying the shelve on /main restores the edited content.
            Assert.Equal("int main2;\n", File.ReadAllText(file));
        }

        readonly RepositoryServerFixture mFixture;
    }
}
