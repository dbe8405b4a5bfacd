/*
 * Runs the automation commands inside one workspace, with no repository argument, and checks their
 * exact output. The repository holds a single checked-in changeset and a child branch /main/task7.
 */
using System.IO;
using Xunit;

using Codice.Tests.Server;
using Codice.Tests.Workspace;

namespace Codice.Tests.Objects
{
    /// <summary>
    /// The automation commands run in a workspace: cm getmainbranch, gettaskbranches,
    /// branchexplorer (data set and tree dump) and br showmerges.
    /// </summary>
    [Collection("RepositoryServer")]
    public class AutomationTests
    {
        public AutomationTests(RepositoryServerFixture fixture)
        {
            mFixture = fixture;
        }

        [Fact]
        public void AutomationCommandsAnswerForTheWorkspaceRepository()
        {
            string wk = WorkspaceRun.NewWorkspace(mFixture, "ob_auto", "wk_ob_auto", true);
            string rep = "rep:ob_auto@" + mFixture.Address;
            File.WriteAllText(Path.Combine(wk, "a.txt"), "a");
            Assert.Equal(0, mFixture.Cm("add", Path.Combine(wk, "a.txt")).Item1);
            Assert.Equal(0, mFixture.Cm("ci", wk, "-c", "a").Item1);
            Assert.Equal(0, mFixture.Cm("br", "create", "br:/main/task7@ob_auto@" + mFixture.Address).Item1);

            // The check-in of a.txt made changeset 1, so the main branch reports it.
            Assert.Equal("/main 1\n", CmIn(wk, "getmainbranch", "--format={name} {changeset}"));
            Assert.Equal("br:/main/task7@" + rep + "\n", CmIn(wk, "gettaskbranches", "task7"));
            // A task with no branch prints nothing.
            Assert.Equal("", CmIn(wk, "gettaskbranches", "task8"));
            Assert.Equal("br:/main@" + rep + "\n", CmIn(wk, "br", "showmerges", "a.txt", "--format=br:{name}@rep:{repname}@{repserver}"));
            Assert.Equal("The command finished successfully.\n", CmIn(wk, "branchexplorer"));

            // The dump goes to the workspace's parent directory and is named after the workspace
            // folder with a .brex ending.
            string dump = Path.Combine(wk, "..", Path.GetFileName(wk) + ".brex");
            // With an output file the command prints nothing, and the dump it writes must be
            // non-empty.
            Assert.Equal("", CmIn(wk, "branchexplorer", "tree", "--outputfile=" + dump));
            Assert.True(new FileInfo(dump).Length > 0);
        }

        /// <summary>
        /// Runs cm in dir through WorkspaceRun.Ok and returns its output.
        /// </summary>
        string CmIn(string dir, params string[] args)
        {
            return WorkspaceRun.Ok(mFixture, dir, args);
        }

        readonly RepositoryServerFixture mFixture;
    }
}
