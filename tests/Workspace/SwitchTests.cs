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
            Assert.Contains("/main/task1@wt_sw@", WorkspaceRun.Ok(mFixture, wk, "status"));

            File.AppendAllText(file, "task\n");
            Assert.Contains("Created changeset cs:2@br:/main/task1@",
                WorkspaceRun.Ok(mFixture, wk, "ci", "-c", "task", "--applychanged"));

            WorkspaceRun.Ok(mFixture, wk, "switch", "/main");
            Assert.Equal("hello\nworld\n", File.ReadAllText(file));
            Assert.Contains("/main@wt_sw@", WorkspaceRun.Ok(mFixture, wk, "status"));

            WorkspaceRun.Ok(mFixture, wk, "switch", "br:/main/task1");
            Assert.Equal("hello\nworld\ntask\n", File.ReadAllText(file));
        }

        readonly RepositoryServerFixture mFixture;
    }
}
