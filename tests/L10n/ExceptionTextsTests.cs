using System.IO;
using Xunit;

using Codice.Tests.Server;
using Codice.Tests.Workspace;

namespace Codice.Tests.L10n
{
    /// <summary>
    /// A key that cm's command code throws prints its English text with its arguments filled in.
    /// </summary>
    [Collection("RepositoryServer")]
    public class ExceptionTextsTests
    {
        public ExceptionTextsTests(RepositoryServerFixture fixture)
        {
            mFixture = fixture;
        }

        [Fact]
        public void AddOfAMissingFileNamesIt()
        {
            string wk = WorkspaceRun.NewWorkspace(mFixture, "wt_texts", "wk_texts", true);

            (int code, string output) = WorkspaceRun.Cm(mFixture, wk, "add", "nosuch.txt");

            Assert.NotEqual(0, code);
            Assert.Contains("The item " + Path.Combine(wk, "nosuch.txt") +
                " does not exist in the workspace.", output);
        }

        readonly RepositoryServerFixture mFixture;
    }
}
