/*
 * Runs the cm client against the repository server fixture to check how content moves between
 * workspaces. Files checked in from one workspace reach another one through update. A checkin from
 * a workspace whose file is older than the head is refused. An xml update lists only the changeset
 * it brings. Each test uses its own repository and workspace names because the whole collection
 * shares one server. The fixture's Cm returns the exit code and the output as a pair.
 */
using System.IO;
using Xunit;

using Codice.Tests.Server;

namespace Codice.Tests.Workspace
{
    /// <summary>
    /// cm wk create, add, status, ci and update in a second workspace, against the stand-in
    /// repository server.
    /// </summary>
    [Collection("RepositoryServer")]
    public class CheckinUpdateTests
    {
        public CheckinUpdateTests(RepositoryServerFixture fixture)
        {
            mFixture = fixture;
        }

        [Fact]
        public void CheckedInFilesReachTheOtherWorkspace()
        {
            // true creates the repository; the second workspace in the test passes false to reuse
            // it.
            string wk1 = WorkspaceRun.NewWorkspace(mFixture, "wt_ci", "wk_ci1", true);
            Directory.CreateDirectory(Path.Combine(wk1, "src"));
            File.WriteAllText(Path.Combine(wk1, "a.txt"), "hello\n");
            File.WriteAllText(Path.Combine(wk1, "src", "main.c"), "int main;\n");

            // -R adds the src directory together with its contents, which is why status then lists
            // src/main.c.
            Assert.Equal(0, mFixture.Cm("add", "-R", Path.Combine(wk1, "a.txt"), Path.Combine(wk1, "src")).Item1);
            Assert.Contains("src/main.c", mFixture.Cm("status", wk1).Item2);
            (int code, string output) = mFixture.Cm("ci", wk1, "-c", "first");
            // The output is the assertion message, so a failed checkin shows cm's own text.
            Assert.True(code == 0, output);
            // The first checkin makes changeset 1, and the workspace sits on the head.
            Assert.Contains("(cs:1 - head)", mFixture.Cm("status", wk1).Item2);
            // A file that has been checked in is no longer listed as a pending change.
            Assert.DoesNotContain("a.txt", mFixture.Cm("status", wk1).Item2);

            string wk2 = WorkspaceRun.NewWorkspace(mFixture, "wt_ci", "wk_ci2", false);
            // The new workspace has no content until update brings it from the server.
            Assert.Equal(0, mFixture.Cm("update", wk2).Item1);
            Assert.Equal("int main;\n", File.ReadAllText(Path.Combine(wk2, "src", "main.c")));
            Assert.Equal("hello\n", File.ReadAllText(Path.Combine(wk2, "a.txt")));

            (code, output) = mFixture.Cm("ci", wk2, "-c", "nothing");
            Assert.NotEqual(0, code);
            // Either form of the no-changes message is accepted.
            Assert.Matches("NoChangesInWk|There are no changes in the workspace", output);
        }

        [Fact]
        public void ACheckinOfAFileChangedSinceItsBaseIsRefused()
        {
            string full = WorkspaceRun.NewCheckedInWorkspace(mFixture, "wt_base", "wk_base1");
            string partial = WorkspaceRun.NewWorkspace(mFixture, "wt_base", "wk_base2", false);
            // The partial workspace loads a.txt from changeset 1, before the full workspace checks
            // in over it.
            WorkspaceRun.Ok(mFixture, partial, "partial", "configure", "+/a.txt");
            WorkspaceRun.Ok(mFixture, full, "co", "a.txt");
            File.WriteAllText(Path.Combine(full, "a.txt"), "from full\n");
            WorkspaceRun.Ok(mFixture, full, "ci", "-c", "full");

            // The partial workspace still holds the old revision of a.txt, so its edit is based on
            // something older than the head.
            WorkspaceRun.Ok(mFixture, partial, "co", "a.txt");
            File.WriteAllText(Path.Combine(partial, "a.txt"), "on the old base\n");
            (int code, string output) = WorkspaceRun.Cm(mFixture, partial, "ci", "-c", "old");
            Assert.NotEqual(0, code);
            Assert.Contains("Changeset 2 needs a merge with changeset 1", output);
        }

        [Fact]
        public void UpdateXmlReportsTheNewRevisionOfAChangedFile()
        {
            string wk = WorkspaceRun.NewCheckedInWorkspace(mFixture, "wt_xml", "wk_xml1");
            string other = WorkspaceRun.NewWorkspace(mFixture, "wt_xml", "wk_xml2", false);
            // Brings the other workspace to changeset 1 first, so the later update has only
            // changeset 2 to report.
            WorkspaceRun.Ok(mFixture, other, "update");
            WorkspaceRun.Ok(mFixture, wk, "co", "a.txt");
            File.WriteAllText(Path.Combine(wk, "a.txt"), "v2\n");
            WorkspaceRun.Ok(mFixture, wk, "ci", "-c", "v2");

            string xml = WorkspaceRun.Ok(mFixture, other, "update", "--xml");
            Assert.Contains("<Changeset>2</Changeset>", xml);
            // Changeset 1 is already loaded in the other workspace, so the report does not list it
            // again.
            Assert.DoesNotContain("<Changeset>1</Changeset>", xml);
        }

        // Used by tests/Objects.
        internal static string NewWorkspace(RepositoryServerFixture fixture, string rep, string name, bool createRep)
        {
            return WorkspaceRun.NewWorkspace(fixture, rep, name, createRep);
        }

        readonly RepositoryServerFixture mFixture;
    }
}
