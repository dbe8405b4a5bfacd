/*
 * Builds a history on workspaces created with a first checkin, then reads it back through cm
 * history, annotate, cat, ls, diff and patch. The first test makes changeset 2 with a content
 * change, a move and a delete, then checks how a branch diff is reported. The second test checks
 * that annotate credits each line to the changeset that introduced it when lines are inserted in
 * the middle of a file.
 */
using System.IO;
using Xunit;

using Codice.Tests.Server;

namespace Codice.Tests.Workspace
{
    /// <summary>
    /// cm history, annotate, cat, ls and diff/patch of changesets and of a branch.
    /// </summary>
    [Collection("RepositoryServer")]
    public class HistoryDiffTests
    {
        public HistoryDiffTests(RepositoryServerFixture fixture)
        {
            mFixture = fixture;
        }

        [Fact]
        public void ChangesetsShowWhatTheyHold()
        {
            string wk = WorkspaceRun.NewCheckedInWorkspace(mFixture, "wt_hist", "wk_hist");
            // a.txt holds hello and world in changeset 1; its second line becomes big world here.
            File.WriteAllText(Path.Combine(wk, "a.txt"), "hello\nbig world\n");
            WorkspaceRun.Ok(mFixture, wk, "mv", "src/readme.md", "README.md");
            WorkspaceRun.Ok(mFixture, wk, "rm", "src/main.c");
            // --applychanged takes in the edited a.txt without a checkout; the move and the delete
            // are already pending.
            WorkspaceRun.Ok(mFixture, wk, "ci", "-c", "second", "--applychanged");

            string history = WorkspaceRun.Ok(mFixture, wk, "history", "a.txt");
            Assert.Contains("CS:1", history);
            Assert.Contains("C:second", history);
            string annotate = WorkspaceRun.Ok(mFixture, wk, "annotate", "a.txt");
            Assert.Contains("br:/main#1 hello", annotate);
            Assert.Contains("br:/main#2 big world", annotate);
            // cat with a changeset spec returns the old content exactly, newlines included.
            Assert.Equal("hello\nworld\n", WorkspaceRun.Ok(mFixture, wk, "cat", "a.txt#cs:1"));
            // The deleted main.c is still present in the tree of changeset 1.
            Assert.Contains("/src/main.c", WorkspaceRun.Ok(mFixture, wk, "ls", "/", "-R", "--tree=cs:1"));
            string ls = WorkspaceRun.Ok(mFixture, wk, "ls");
            Assert.Contains("README.md", ls);
            Assert.DoesNotContain("Private", ls);

            string diff = WorkspaceRun.Ok(mFixture, wk, "diff", "cs:1", "cs:2");
            Assert.Contains("C \"a.txt\"", diff);
            // A move is reported with both its old and its new path.
            Assert.Contains("M \"src/readme.md\" \"README.md\"", diff);
            Assert.Contains("D \"src/main.c\"", diff);
            // patch gives a unified diff, in which the added line starts with a plus.
            Assert.Contains("+big world", WorkspaceRun.Ok(mFixture, wk, "patch", "cs:1", "cs:2"));

            WorkspaceRun.Ok(mFixture, wk, "br", "create", "/main/task1");
            WorkspaceRun.Ok(mFixture, wk, "switch", "/main/task1");
            File.AppendAllText(Path.Combine(wk, "README.md"), "task\n");
            WorkspaceRun.Ok(mFixture, wk, "ci", "-c", "task", "--applychanged");
            // A branch diff lists only what changed on the branch, README.md, and not the earlier
            // changes from /main.
            Assert.Equal("C \"README.md\"", WorkspaceRun.Ok(mFixture, wk, "diff", "br:/main/task1").Trim());
        }

        [Fact]
        public void AnnotateKeepsTheLinesAroundAnInsertedLine()
        {
            string wk = WorkspaceRun.NewCheckedInWorkspace(mFixture, "wt_annins", "wk_annins");
            // big is inserted between the original lines, so world is left unchanged.
            File.WriteAllText(Path.Combine(wk, "a.txt"), "hello\nbig\nworld\n");
            WorkspaceRun.Ok(mFixture, wk, "ci", "-c", "second", "--applychanged");
            File.WriteAllText(Path.Combine(wk, "a.txt"), "hello\nbig\nnew\nworld\n");
            WorkspaceRun.Ok(mFixture, wk, "ci", "-c", "third", "--applychanged");

            string annotate = WorkspaceRun.Ok(mFixture, wk, "annotate", "a.txt");
            Assert.Contains("br:/main#1 hello", annotate);
            Assert.Contains("br:/main#2 big", annotate);
            Assert.Contains("br:/main#3 new", annotate);
            // After two insertions above it, world is still credited to changeset 1, so annotate
            // keeps unchanged lines with their original changeset.
            Assert.Contains("br:/main#1 world", annotate);
        }

        readonly RepositoryServerFixture mFixture;
    }
}
