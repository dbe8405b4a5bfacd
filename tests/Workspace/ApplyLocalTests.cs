using System.IO;
using Xunit;

using Codice.Tests.Server;

namespace Codice.Tests.Workspace
{
    /// <summary>
    /// cm applylocal applies a file deleted and a file moved outside cm, so a plain checkin takes
    /// them; the moved file leaves a directory that is deleted in the same checkin.
    /// </summary>
    [Collection("RepositoryServer")]
    public class ApplyLocalTests
    {
        public ApplyLocalTests(RepositoryServerFixture fixture)
        {
            mFixture = fixture;
        }

        [Fact]
        public void LocalDeleteAndMoveAreApplied()
        {
            string wk = WorkspaceRun.NewCheckedInWorkspace(mFixture, "wt_applylocal", "wk_applylocal");
            File.Delete(Path.Combine(wk, "a.txt"));
            File.Move(Path.Combine(wk, "src", "readme.md"), Path.Combine(wk, "README.md"));
            Directory.Delete(Path.Combine(wk, "src"), true);

            string applied = WorkspaceRun.Ok(mFixture, wk, "applylocal", "--dependencies");
            Assert.Contains("Deleted " + Path.Combine(wk, "a.txt"), applied);
            Assert.Contains("Moved from " + Path.Combine(wk, "src", "readme.md"), applied);

            string ci = WorkspaceRun.Ok(mFixture, wk, "ci", "-c", "applied");
            Assert.Contains("Checked in deleted " + Path.Combine(wk, "a.txt"), ci);
            Assert.Contains("Checked in deleted " + Path.Combine(wk, "src"), ci);
            Assert.Contains("Checked in moved", ci);
        }

        readonly RepositoryServerFixture mFixture;
    }
}
