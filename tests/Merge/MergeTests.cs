using System.IO;
using Xunit;

using Codice.Tests.Server;
using Codice.Tests.Workspace;

namespace Codice.Tests.Merge
{
    /// <summary>
    /// cm merge from a branch into a workspace (changes to different files, then to the same
    /// lines), the merge link the checkin records, a merge-to on the server, and a file changed
    /// in different lines on both sides (merged by the default text merge tool).
    /// </summary>
    [Collection("RepositoryServer")]
    public class MergeTests
    {
        public MergeTests(RepositoryServerFixture fixture)
        {
            mFixture = fixture;
        }

        [Fact]
        public void MergeIntoTheWorkspaceIsCheckedInWithItsLink()
        {
            string wk = MergeCm.NewWorkspace(mFixture, "mg_wk");
            ChangeOnEachSide(wk, "line1\nline2 task\nline3\n", "c.txt");

            string output = WorkspaceRun.Ok(mFixture, wk, "merge", "br:/main/task1", "--merge");
            Assert.Contains("Add to apply: /c.txt", output);
            Assert.Equal("line1\nline2 task\nline3\n", File.ReadAllText(Path.Combine(wk, "a.txt")));
            Assert.Contains("Merge from cs:2", WorkspaceRun.Ok(mFixture, wk, "status"));
            WorkspaceRun.Ok(mFixture, wk, "ci", "-c", "merged");
            Assert.Contains("already merged", WorkspaceRun.Ok(mFixture, wk, "merge", "br:/main/task1"));

            // The same line on both sides: the base is the changeset merged before (cs:2).
            ChangeOnEachSide(wk, "line1\nline2 again\nline3\n", "d.txt", "line1\nline2 main side\nline3\n");
            (int code, output) = WorkspaceRun.Cm(mFixture, wk, "merge", "br:/main/task1", "--merge", "--conflict-markers");
            Assert.Equal(1, code);
            Assert.Contains("base cs:2", output);
            string merged = File.ReadAllText(Path.Combine(wk, "a.txt"));
            Assert.Contains("line2 main side\n||||||| base", merged);
            Assert.Contains("=======\nline2 again\n>>>>>>>", merged);

            MergeCm.Write(wk, "a.txt", "line1\nline2 both\nline3\n");
            WorkspaceRun.Ok(mFixture, wk, "merge", "--mark-resolved", "a.txt");
            WorkspaceRun.Ok(mFixture, wk, "ci", "-c", "merged again", "--all");
            Assert.Contains("already merged", WorkspaceRun.Ok(mFixture, wk, "merge", "br:/main/task1"));
        }

        [Fact]
        public void MergeToMakesTheChangesetOnTheServer()
        {
            string wk = MergeCm.NewWorkspace(mFixture, "mg_to");
            ChangeOnEachSide(wk, "line1\nline2 task\nline3\n", "c.txt");

            string output = WorkspaceRun.Ok(mFixture, wk, "merge", "br:/main/task1", "--to=br:/main", "--merge");
            Assert.Contains("Created changeset cs:4@/main", output);
            WorkspaceRun.Ok(mFixture, wk, "update");
            Assert.Equal("line1\nline2 task\nline3\n", File.ReadAllText(Path.Combine(wk, "a.txt")));
            Assert.Equal("b1 main\n", File.ReadAllText(Path.Combine(wk, "b.txt")));
            Assert.Equal("c\n", File.ReadAllText(Path.Combine(wk, "c.txt")));
            Assert.Contains("already merged",
                WorkspaceRun.Ok(mFixture, wk, "merge", "br:/main/task1", "--to=br:/main", "--merge"));

            // The same line on both sides: the client resolves it (keeping the source) and sends
            // the result with the merge-to.
            ChangeOnEachSide(wk, "line1\nline2 again\nline3\n", "d.txt", "line1\nline2 main side\nline3\n");
            Assert.Contains("Created changeset cs:7@/main", WorkspaceRun.Ok(mFixture, wk,
                "merge", "br:/main/task1", "--to=br:/main", "--merge", "--keepsource"));
            WorkspaceRun.Ok(mFixture, wk, "update");
            Assert.Equal("line1\nline2 again\nline3\n", File.ReadAllText(Path.Combine(wk, "a.txt")));
        }

        [Fact]
        public void MergeOfDifferentLinesOfOneFileRunsTheTextMergeTool()
        {
            // The default text merge tool is the stand-in of stubs/MergeTool, built beside cm.
            string wk = MergeCm.NewWorkspace(mFixture, "mg_tool");
            WorkspaceRun.Ok(mFixture, wk, "br", "create", "br:/main/task1");
            ChangeOnEachSide(wk, "line1 task\nline2\nline3\n", "c.txt", "line1\nline2\nline3 main\n");

            WorkspaceRun.Ok(mFixture, wk, "merge", "br:/main/task1", "--merge");
            Assert.Equal("line1 task\nline2\nline3 main\n", File.ReadAllText(Path.Combine(wk, "a.txt")));
        }

        [Fact]
        public void MergeOfAFileChangedOnlyOnTheSourceKeepsTheLocalChange()
        {
            string wk = MergeCm.NewWorkspace(mFixture, "mg_local");
            ChangeOnEachSide(wk, "line1\nline2 task\nline3\n", "c.txt");
            MergeCm.Write(wk, "a.txt", "line1 local\nline2\nline3\n");

            string output = WorkspaceRun.Ok(mFixture, wk, "merge", "br:/main/task1", "--merge");
            Assert.Contains("The copy-merge of /a.txt was promoted to a merge.", output);
            Assert.Contains("line1 local", File.ReadAllText(Path.Combine(wk, "a.txt")));
        }

        // A forced merge with an interval origin is an interval cherry-pick too.
        [Theory]
        [InlineData("--cherrypicking")]
        [InlineData("--forced")]
        public void ACherrypickOfABranchStartsAtTheIntervalOrigin(string option)
        {
            string wk = MergeCm.NewWorkspace(mFixture, "mg_origin" + option.Substring(2));
            ChangeOnEachSide(wk, "line1\nline2 task\nline3\n", "c.txt");
            WorkspaceRun.Ok(mFixture, wk, "switch", "br:/main/task1");
            MergeCm.Write(wk, "e.txt", "e\n");
            WorkspaceRun.Ok(mFixture, wk, "add", "e.txt");
            WorkspaceRun.Ok(mFixture, wk, "ci", "-c", "task again");
            WorkspaceRun.Ok(mFixture, wk, "switch", "br:/main");

            WorkspaceRun.Ok(mFixture, wk, "merge", "br:/main/task1", option, "--interval-origin=cs:2", "--merge");
            Assert.Equal("e\n", File.ReadAllText(Path.Combine(wk, "e.txt")));
            Assert.False(File.Exists(Path.Combine(wk, "c.txt")));
            Assert.Equal("line1\nline2\nline3\n", File.ReadAllText(Path.Combine(wk, "a.txt")));
        }

        // On /main/task1 (made the first time, when mainA is not given): a.txt changed and a new file; on /main: b.txt
        // changed, or a.txt when mainA is given. The workspace ends on /main.
        void ChangeOnEachSide(string wk, string taskA, string newFile, string mainA = null)
        {
            if (mainA == null)
                WorkspaceRun.Ok(mFixture, wk, "br", "create", "br:/main/task1");
            WorkspaceRun.Ok(mFixture, wk, "switch", "br:/main/task1");
            MergeCm.Write(wk, "a.txt", taskA);
            MergeCm.Write(wk, newFile, newFile.Substring(0, 1) + "\n");
            WorkspaceRun.Ok(mFixture, wk, "add", newFile);
            WorkspaceRun.Ok(mFixture, wk, "ci", "-c", "task", "--all");
            WorkspaceRun.Ok(mFixture, wk, "switch", "br:/main");
            if (mainA == null)
                MergeCm.Write(wk, "b.txt", "b1 main\n");
            else
                MergeCm.Write(wk, "a.txt", mainA);
            WorkspaceRun.Ok(mFixture, wk, "ci", "-c", "main", "--all");
        }

        readonly RepositoryServerFixture mFixture;
    }
}
