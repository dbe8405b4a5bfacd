/*
 * Creates, lists, edits and deletes triggers through cm against the shared repository server, and
 * checks that before-clientcheckin triggers run as shell scripts on the client during ci. Scripts
 * are written beside the workspace, named after its folder so that tests don't share a file, and
 * made executable. Each test removes its triggers in a finally block, deleting position 2 before
 * position 1.
 */
using System.IO;
using Xunit;

using Codice.Tests.Server;
using Codice.Tests.Workspace;

namespace Codice.Tests.Merge
{
    /// <summary>
    /// cm trigger create/list/edit/delete against the stand-in server, and a before-checkin
    /// trigger that the client runs and that refuses a checkin.
    /// </summary>
    [Collection("RepositoryServer")]
    public class TriggerTests
    {
        public TriggerTests(RepositoryServerFixture fixture)
        {
            mFixture = fixture;
        }

        [Fact]
        public void ABeforeCheckinTriggerRunsOnTheClientAndCanRefuse()
        {
            string wk = MergeCm.NewWorkspace(mFixture, "tr_wk");
            string script = Path.Combine(wk, "..", "tr_check_" + Path.GetFileName(wk) + ".sh");
            // The script exits 0 when PLASTIC_COMMENT contains PRJ-, and otherwise prints a
            // message and exits 1, which makes the checkin fail.
            File.WriteAllText(script,
                "#!/bin/sh\ncase \"$PLASTIC_COMMENT\" in *PRJ-*) exit 0;; esac\necho needs a key; exit 1\n");
            File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

            Assert.Contains("position 1", WorkspaceRun.Ok(mFixture, wk, "trigger", "create", "before-clientcheckin", "key", script));
            // Creating other with --position=1 takes position 1, so key moves to 2, as the list
            // below shows.
            Assert.Contains("position 1", WorkspaceRun.Ok(mFixture, wk, "trigger", "create", "before-clientcheckin", "other", "/bin/true", "--position=1"));
            try
            {
                // The script path is escaped because Matches reads its pattern as a regular
                // expression and the path holds dots.
                Assert.Matches(@"2 key\s+" + Regex(script), WorkspaceRun.Ok(mFixture, wk, "trigger", "list", "before-clientcheckin"));

                MergeCm.Write(wk, "a.txt", "changed\n");
                (int code, string output) = WorkspaceRun.Cm(mFixture, wk, "ci", "-c", "no key", "--all");
                // The refused checkin exits non-zero and shows the script's output.
                Assert.NotEqual(0, code);
                Assert.Contains("needs a key", output);
                // The next checkin is cs:2, so the refused one made no changeset.
                Assert.Contains("Created changeset cs:2", WorkspaceRun.Ok(mFixture, wk, "ci", "-c", "PRJ-1 fix", "--all"));

                // Moving key back to position 1 and renaming it pushes other to 2.
                WorkspaceRun.Ok(mFixture, wk, "trigger", "edit", "before-clientcheckin", "2", "--position=1", "--name=checked");
                string list = WorkspaceRun.Ok(mFixture, wk, "trigger", "list");
                // \S+ skips the script path, whose exact text is checked earlier.
                Assert.Matches(@"1 checked\s+\S+ alice\s+before-clientcheckin", list);
                Assert.Matches(@"2 other\s+/bin/true", list);
            }
            finally
            {
                WorkspaceRun.Cm(mFixture, wk, "trigger", "delete", "before-clientcheckin", "2");
                WorkspaceRun.Cm(mFixture, wk, "trigger", "delete", "before-clientcheckin", "1");
            }
            Assert.DoesNotContain("before-clientcheckin", WorkspaceRun.Ok(mFixture, wk, "trigger", "list"));
            // Deleting a position that no longer exists fails.
            Assert.NotEqual(0, WorkspaceRun.Cm(mFixture, wk, "trigger", "delete", "before-clientcheckin", "1").Item1);
        }

        [Fact]
        public void AFilteredTriggerDoesNotNarrowTheInputOfTheNextOne()
        {
            string wk = MergeCm.NewWorkspace(mFixture, "tr_in");
            string dir = Path.Combine(wk, "..", "tr_in_" + Path.GetFileName(wk));
            Directory.CreateDirectory(dir);
            string first = Script(dir, "first");
            string second = Script(dir, "second");

            // The filter limits only what the first trigger receives; the test checks that the
            // second, unfiltered trigger still gets both changed files.
            WorkspaceRun.Ok(mFixture, wk, "trigger", "create", "before-clientcheckin", "txt", first, "--filter=*a.txt");
            WorkspaceRun.Ok(mFixture, wk, "trigger", "create", "before-clientcheckin", "all", second);
            try
            {
                MergeCm.Write(wk, "a.txt", "changed\n");
                MergeCm.Write(wk, "b.txt", "changed\n");
                WorkspaceRun.Ok(mFixture, wk, "ci", "-c", "both", "--all");

                string firstInput = File.ReadAllText(first + ".in");
                Assert.Contains("a.txt", firstInput);
                Assert.DoesNotContain("b.txt", firstInput);
                string secondInput = File.ReadAllText(second + ".in");
                Assert.Contains("a.txt", secondInput);
                Assert.Contains("b.txt", secondInput);
            }
            finally
            {
                WorkspaceRun.Cm(mFixture, wk, "trigger", "delete", "before-clientcheckin", "2");
                WorkspaceRun.Cm(mFixture, wk, "trigger", "delete", "before-clientcheckin", "1");
            }
        }

        [Fact]
        public void AnAfterMergeTriggerCanBeCreatedAndListed()
        {
            Assert.Contains("position 1", mFixture.Cm("trigger", "create", "after-merge", "merged", "/bin/true").Item2);
            try
            {
                Assert.Matches(@"1 merged\s+/bin/true\s+alice\s+after-merge", mFixture.Cm("trigger", "list").Item2);
            }
            finally
            {
                mFixture.Cm("trigger", "delete", "after-merge", "1");
            }
        }

        static string Script(string dir, string name)
        {
            string script = Path.Combine(dir, name + ".sh");
            // The script copies its standard input to a file named after itself with .in added, so
            // what each trigger received can be read after ci.
            File.WriteAllText(script, "#!/bin/sh\ncat > \"" + script + ".in\"\n");
            File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            return script;
        }

        static string Regex(string text)
        {
            // Escape makes every regular-expression metacharacter in the text, such as the dot,
            // match literally.
            return System.Text.RegularExpressions.Regex.Escape(text);
        }

        readonly RepositoryServerFixture mFixture;
    }
}
