/*
 * Runs cm cset edit, move and delete through the shared repository server fixture and checks each
 * effect with cm find queries. The first test builds changesets 1 and 2 on /main, one file each,
 * then edits, moves and deletes cs:2. The second test deletes a workspace's head changeset by its
 * GUID and checks that the workspace follows. Each test uses its own repository name, so tests
 * sharing the server do not see each other's data.
 */
using System.IO;
using Xunit;

using Codice.Tests.Server;
using Codice.Tests.Workspace;

namespace Codice.Tests.Objects
{
    /// <summary>
    /// cm cset edit / move / delete in a repository with a few changesets, against the stand-in
    /// repository server.
    /// </summary>
    [Collection("RepositoryServer")]
    public class ChangesetTests
    {
        public ChangesetTests(RepositoryServerFixture fixture)
        {
            mFixture = fixture;
        }

        [Fact]
        public void ChangesetsAreEditedMovedAndDeleted()
        {
            string rep = "ob_cs@" + mFixture.Address;
            string wk = WorkspaceRun.NewWorkspace(mFixture, "ob_cs", "wk_ob_cs", true);
            // Each pass adds and checks in one file, with its name as the comment, so a.txt lands
            // in cs:1 and b.txt in cs:2.
            foreach (string name in new[] { "a.txt", "b.txt" })
            {
                File.WriteAllText(Path.Combine(wk, name), name);
                Cm("add", Path.Combine(wk, name));
                Cm("ci", wk, "-c", name);
            }

            Cm("cset", "edit", "cs:2@" + rep, "b, edited");
            (int code, string output) = mFixture.Cm("cset", "delete", "cs:1@" + rep);
            // cs:1 still has cs:2 built on it, so deleting it is refused with exit code 1.
            Assert.Equal(1, code);
            Assert.Contains("The changeset cs:1 cannot be deleted because cs:2 depends on it.", output);

            Cm("cset", "move", "cs:2@" + rep, "br:/main/moved@" + rep);
            // cs:0 has an empty comment, which leaves a trailing space after /main.
            Assert.Equal("0 /main \n1 /main a.txt\n2 /main/moved b, edited\n",
                mFixture.Find(rep, "changesets", "", "{changesetid} {branch} {comment}"));
            Assert.Equal("/main 1\n/main/moved 2\n", mFixture.Find(rep, "branches", "", "{name} {changeset}"));

            Cm("cset", "delete", "cs:2@" + rep);
            Assert.Equal("0\n1\n", mFixture.Find(rep, "changesets", "", "{changesetid}"));
            // Deleting cs:2 leaves /main/moved pointing back at its parent cs:1.
            Assert.Equal("/main 1\n/main/moved 1\n", mFixture.Find(rep, "branches", "", "{name} {changeset}"));
        }

        [Fact]
        public void DeletingTheWorkspaceHeadByGuidUpdatesTheWorkspace()
        {
            string rep = "ob_csg@" + mFixture.Address;
            string wk = WorkspaceRun.NewCheckedInWorkspace(mFixture, "ob_csg", "wk_ob_csg");
            File.WriteAllText(Path.Combine(wk, "b.txt"), "b");
            WorkspaceRun.Ok(mFixture, wk, "add", "b.txt");
            WorkspaceRun.Ok(mFixture, wk, "ci", "-c", "b");

            string guid = mFixture.Find(rep, "changesets", "where changesetid = 2", "{guid}").Trim();
            WorkspaceRun.Ok(mFixture, wk, "cset", "delete", "cs:" + guid);
            Assert.Equal("0\n1\n", mFixture.Find(rep, "changesets", "", "{changesetid}"));
            // The workspace moved back to cs:1, so b.txt is gone from disk.
            Assert.False(File.Exists(Path.Combine(wk, "b.txt")));
        }

        void Cm(params string[] args)
        {
            (int code, string output) = mFixture.Cm(args);
            Assert.True(code == 0, output);
        }

        readonly RepositoryServerFixture mFixture;
    }
}
