/*
 * Replicates repositories through cm between the fixture's server and a second server shared by
 * the class. It also exchanges history through package files, fast-export streams and a bare git
 * repository on disk, and checks the results with cat, find and workspace updates. Each test
 * builds its own repository with WorkspaceRun.NewCheckedInWorkspace, whose first changeset the
 * assertions expect to hold a.txt, src/main.c and src/readme.md with the comment first. Every cm
 * call goes through Ok, which fails the test on a nonzero exit code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

using LibGit2Sharp;

using Codice.Tests.Server;
using Codice.Tests.Workspace;
using Stubs.RepositoryServer;

namespace Codice.Tests.Replication
{
    /// <summary>
    /// A second stand-in server beside the fixture's, with the same user.
    /// </summary>
    public class SecondServer : IDisposable
    {
        /// <summary>
        /// The credentials map lets the fixture's user and password log in to this server as well.
        /// </summary>
        public readonly RepositoryServer Server = RepositoryServer.Start(
            0, new Dictionary<string, string> { { RepositoryServerFixture.User, RepositoryServerFixture.Password } });

        /// <summary>
        /// xUnit creates one SecondServer for the class and disposes it after the last test, which
        /// stops the server.
        /// </summary>
        public void Dispose()
        {
            Server.Stop();
        }
    }

    /// <summary>
    /// Replication between two stand-in servers (push, pull, clone, package files), sync with a
    /// git repository on disk, fast-export and fast-import, through the cm program.
    /// </summary>
    [Collection("RepositoryServer")]
    public class ReplicationTests : IClassFixture<SecondServer>
    {
        public ReplicationTests(RepositoryServerFixture fixture, SecondServer second)
        {
            mFixture = fixture;
            // Only the second server's address is kept, and repository specs append it after @.
            mOther = second.Server.Address;
        }

        [Fact]
        public void PushPullBackAndCloneBetweenTwoServers()
        {
            string wk = WorkspaceRun.NewCheckedInWorkspace(mFixture, "rp_a", "rp_a_wk");
            // Creates the empty target repository on the other server for the push.
            Ok("repo", "create", mOther, "rp_a");
            Ok("lb", "create", "lb:BL1@rp_a@" + mFixture.Address, "cs:1@rp_a@" + mFixture.Address);

            Assert.Contains("Changesets 1", Ok("push", "br:/main@rp_a@" + mFixture.Address, "rp_a@" + mOther));
            // The label on changeset 1 travelled with the push, so the file can be read through it
            // on the other server.
            Assert.Equal("hello\nworld\n", Ok("cat", "serverpath:/a.txt#lb:BL1@rp_a@" + mOther));
            // What the other side holds already is not sent again.
            Assert.Contains("Changesets 0", Ok("push", "br:/main@rp_a@" + mFixture.Address, "rp_a@" + mOther));

            // A workspace on the other server's repository, used to make a changeset there.
            string otherWk = Directory.CreateTempSubdirectory().FullName;
            Ok("wk", "create", "rp_a_other", otherWk, "--repository=rp_a@" + mOther);
            WorkspaceRun.Ok(mFixture, otherWk, "update");
            Assert.Equal("int main;\n", File.ReadAllText(Path.Combine(otherWk, "src", "main.c")));
            File.WriteAllText(Path.Combine(otherWk, "b.txt"), "made there\n");
            WorkspaceRun.Ok(mFixture, otherWk, "add", "b.txt");
            WorkspaceRun.Ok(mFixture, otherWk, "ci", "-c", "there");

            // The pull brings back just that one new changeset, which the first workspace then
            // sees after its update.
            Assert.Contains("Changesets 1", Ok("pull", "br:/main@rp_a@" + mOther, "rp_a@" + mFixture.Address));
            WorkspaceRun.Ok(mFixture, wk, "update");
            Assert.Equal("made there\n", File.ReadAllText(Path.Combine(wk, "b.txt")));

            // The clone copies both changesets into a repository under a new name.
            Assert.Contains("Changesets 2", Ok("clone", "rp_a@" + mFixture.Address, "rp_a_clone@" + mOther));
            Assert.Equal("made there\n", Ok("cat", "serverpath:/b.txt#br:/main@rp_a_clone@" + mOther));
            Assert.Matches(@"2\s+/main\s.*there", Ok("find", "changesets", "on repository 'rp_a_clone@" + mOther + "'"));
        }

        [Fact]
        public void PushToAPackageAndPullFromIt()
        {
            string wk = WorkspaceRun.NewCheckedInWorkspace(mFixture, "rp_pkg", "rp_pkg_wk");
            WorkspaceRun.Ok(mFixture, wk, "br", "create", "br:/main/task");
            WorkspaceRun.Ok(mFixture, wk, "switch", "br:/main/task");
            File.WriteAllText(Path.Combine(wk, "a.txt"), "on task\n");
            WorkspaceRun.Ok(mFixture, wk, "ci", "-c", "task", "--applychanged");

            string package = Path.Combine(Directory.CreateTempSubdirectory().FullName, "task.pkg");
            // Only the task branch is pushed into the package file.
            Ok("push", "br:/main/task@rp_pkg@" + mFixture.Address, "--package=" + package);
            Ok("repo", "create", mOther, "rp_pkg");
            // Two changesets arrive, the task's and one on /main, as the reads below confirm.
            Assert.Contains("Changesets 2", Ok("pull", "rp_pkg@" + mOther, "--package=" + package));

            Assert.Contains("/main/task", Ok("find", "branches", "on repository 'rp_pkg@" + mOther + "'"));
            Assert.Equal("on task\n", Ok("cat", "serverpath:/a.txt#br:/main/task@rp_pkg@" + mOther));
            Assert.Equal("int main;\n", Ok("cat", "serverpath:/src/main.c#br:/main@rp_pkg@" + mOther));
        }

        [Fact]
        public void FastExportThenFastImportIntoANewRepository()
        {
            string wk = WorkspaceRun.NewCheckedInWorkspace(mFixture, "rp_fe", "rp_fe_wk");
            File.WriteAllText(Path.Combine(wk, "a.txt"), "second\n");
            WorkspaceRun.Ok(mFixture, wk, "ci", "-c", "second", "--applychanged");

            string file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "rp_fe.fe");
            // The export holds changeset 1 from the workspace plus the second check-in.
            Assert.Contains("2 changesets exported", Ok("fast-export", "rp_fe@" + mFixture.Address, file));
            // Imports into rp_fi, a repository that this test has not created beforehand.
            Ok("fast-import", "rp_fi@" + mFixture.Address, file);

            string changesets = Ok("find", "changesets", "on repository 'rp_fi@" + mFixture.Address + "'");
            Assert.Matches(@"1\s+/main\s.*first", changesets);
            Assert.Matches(@"2\s+/main\s.*second", changesets);
            Assert.Equal("hello\nworld\n", Ok("cat", "serverpath:/a.txt#cs:1@rp_fi@" + mFixture.Address));
            Assert.Equal("second\n", Ok("cat", "serverpath:/a.txt#cs:2@rp_fi@" + mFixture.Address));
            Assert.Equal("readme\n", Ok("cat", "serverpath:/src/readme.md#cs:2@rp_fi@" + mFixture.Address));
        }

        [Fact]
        public void FastImportMovesAFileUnderItsOwnName()
        {
            // data/a becomes the folder of data/a/b: its temporary name changes only its last part.
            string file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "rp_mv.fe");
            // Each data N counts the bytes of the payload that follows: the first data 5 covers
            // text plus its newline, the second data 5 covers first, data 6 covers second, and the
            // newline after a payload is optional.
            File.WriteAllText(file,
                "blob\nmark :1\ndata 5\ntext\n\n" +
                "commit refs/heads/main\nmark :2\nauthor a <a> 1700000000 +0000\n" +
                "committer a <a> 1700000000 +0000\ndata 5\nfirst\nM 100644 :1 data/a\n\n" +
                "commit refs/heads/main\nmark :3\nauthor a <a> 1700000100 +0000\n" +
                "committer a <a> 1700000100 +0000\ndata 6\nsecond\nfrom :2\nR data/a data/a/b\n\n");

            Ok("fast-import", "rp_mv@" + mFixture.Address, file);

            Assert.Equal("text\n", Ok("cat", "serverpath:/data/a/b#cs:2@rp_mv@" + mFixture.Address));
        }

        [Fact]
        public void SyncWithAGitRepositoryBothWays()
        {
            string wk = WorkspaceRun.NewCheckedInWorkspace(mFixture, "rp_git", "rp_git_wk");
            string gitPath = Directory.CreateTempSubdirectory().FullName;
            // The true argument makes a bare repository with no working tree, so the commit below
            // is built directly in the object database.
            Repository.Init(gitPath, true);

            // The first sync exports the cm history to master.
            Ok("sync", "rp_git@" + mFixture.Address, "git", gitPath);
            using (Repository git = new Repository(gitPath))
            {
                Commit head = git.Branches["master"].Tip;
                Assert.Equal("first", head.MessageShort);
                Assert.Equal("int main;\n", ((Blob)head["src/main.c"].Target).GetContentText());

                // Builds a child of the tip that adds g.txt, then moves master to it, so the next
                // sync has one git commit to import.
                Signature bob = new Signature("bob", "bob@example.com", DateTimeOffset.Now);
                TreeDefinition tree = TreeDefinition.From(head);
                tree.Add("g.txt", git.ObjectDatabase.CreateBlob(new MemoryStream(
                    System.Text.Encoding.UTF8.GetBytes("from git\n"))), Mode.NonExecutableFile);
                Commit commit = git.ObjectDatabase.CreateCommit(bob, bob, "made in git",
                    git.ObjectDatabase.CreateTree(tree), new[] { head }, false);
                git.Refs.UpdateTarget(git.Refs["refs/heads/master"], commit.Id);
            }

            Ok("sync", "rp_git@" + mFixture.Address, "git", gitPath);
            WorkspaceRun.Ok(mFixture, wk, "update");
            Assert.Equal("from git\n", File.ReadAllText(Path.Combine(wk, "g.txt")));

            File.WriteAllText(Path.Combine(wk, "p.txt"), "from cm\n");
            WorkspaceRun.Ok(mFixture, wk, "add", "p.txt");
            WorkspaceRun.Ok(mFixture, wk, "ci", "-c", "made in cm");
            // This sync exports the cm check-in, whose git parent must be the commit made in git.
            Ok("sync", "rp_git@" + mFixture.Address, "git", gitPath);
            using (Repository git = new Repository(gitPath))
            {
                Commit head = git.Branches["master"].Tip;
                Assert.Equal("made in cm", head.MessageShort);
                Assert.Equal("made in git", Parent(head));
                Assert.Equal("from cm\n", ((Blob)head["p.txt"].Target).GetContentText());
            }
        }

        /// <summary>
        /// Returns the message of the first parent, or null for a commit without parents.
        /// </summary>
        static string Parent(Commit commit)
        {
            foreach (Commit parent in commit.Parents)
                return parent.MessageShort;
            return null;
        }

        /// <summary>
        /// Fails the test with the command line and output on a nonzero exit code, and otherwise
        /// returns the output.
        /// </summary>
        string Ok(params string[] args)
        {
            (int code, string output) = mFixture.Cm(args);
            Assert.True(code == 0, string.Join(" ", args) + ": " + output);
            return output;
        }

        readonly RepositoryServerFixture mFixture;
        readonly string mOther;
    }
}
