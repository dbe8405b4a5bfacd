/*
 * Makes a branch with one checkin, merges it into /main from a workspace and checks the merge in,
 * then queries the recorded merge link three ways: the default find merge listing, a filtered find
 * merges with a custom format, and a filter on the source branch that matches nothing, since /main
 * is only the destination.
 */
using Xunit;

using Codice.Tests.Server;
using Codice.Tests.Workspace;

namespace Codice.Tests.Merge
{
    /// <summary>
    /// cm find merge after a merge checked in: the server answers the merge links it recorded.
    /// </summary>
    [Collection("RepositoryServer")]
    public class FindMergeTests
    {
        public FindMergeTests(RepositoryServerFixture fixture)
        {
            mFixture = fixture;
        }

        [Fact]
        public void FindMergeListsTheCheckedInMerge()
        {
            string wk = MergeCm.NewWorkspace(mFixture, "mg_findmerge");
            WorkspaceRun.Ok(mFixture, wk, "br", "create", "br:/main/task1");
            WorkspaceRun.Ok(mFixture, wk, "switch", "br:/main/task1");
            MergeCm.Write(wk, "a.txt", "task\n");
            WorkspaceRun.Ok(mFixture, wk, "ci", "-c", "task", "--all");
            WorkspaceRun.Ok(mFixture, wk, "switch", "br:/main");
            WorkspaceRun.Ok(mFixture, wk, "merge", "br:/main/task1", "--merge");
            WorkspaceRun.Ok(mFixture, wk, "ci", "-c", "merged");

            // cs:1 is the first checkin made by MergeCm.NewWorkspace, so the task checkin is cs:2
            // and the merge checkin on /main is cs:3.
            Assert.Contains("br:/main/task1@2 --> br:/main@3", WorkspaceRun.Ok(mFixture, wk, "find", "merge"));
            Assert.Contains("merge 2 3", WorkspaceRun.Ok(mFixture, wk, "find", "merges", "where",
                "dstbranch='br:/main' and type='merge'", "--format={type} {srcchangeset} {dstchangeset}"));
            Assert.Contains("Total results: 0", WorkspaceRun.Ok(mFixture, wk, "find", "merges", "where",
                "srcbranch='br:/main'"));
        }

        readonly RepositoryServerFixture mFixture;
    }
}
