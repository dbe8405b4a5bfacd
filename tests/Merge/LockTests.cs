/*
 * Runs cm against the shared repository server fixture to check exclusive checkouts, the lock
 * list, retained locks created on a branch and their unlock, and a merge whose conflict file
 * matches a lock rule only by its local path. Changes to the server's store are made under a lock
 * on that store, which the fixture's server also uses.
 */
using System.IO;
using Xunit;

using Codice.Tests.Server;
using Codice.Tests.Workspace;

namespace Codice.Tests.Merge
{
    /// <summary>
    /// Exclusive checkout of a file type that the server's lock rules name, cm lock list, cm lock
    /// create and cm lock unlock, against the stand-in server.
    /// </summary>
    [Collection("RepositoryServer")]
    public class LockTests
    {
        public LockTests(RepositoryServerFixture fixture)
        {
            mFixture = fixture;
        }

        [Fact]
        public void ACheckoutLocksWhatTheRulesNameUntilTheCheckin()
        {
            lock (mFixture.Server.Store)
            {
                // The rule makes every .psd in lk_rep lockable; lk_bob is a second user with
                // password pw.
                mFixture.Server.Store.AddLockRule("lk_rep:*.psd");
                mFixture.Server.Store.Users["lk_bob"] = "pw";
            }
            string wk = MergeCm.NewWorkspace(mFixture, "lk_rep");
            MergeCm.Write(wk, "pic.psd", "img\n");
            WorkspaceRun.Ok(mFixture, wk, "add", "pic.psd");
            WorkspaceRun.Ok(mFixture, wk, "ci", "-c", "pic");

            // a.txt matches no rule, so only pic.psd shows in the lock list, held by alice in
            // lk_rep_wk.
            WorkspaceRun.Ok(mFixture, wk, "co", "pic.psd", "a.txt");
            Assert.Matches(@"/main\s+\d+\s+Locked\s+alice\s+lk_rep_wk\s+/pic.psd\s*$",
                WorkspaceRun.Ok(mFixture, wk, "lock", "list"));

            string bobHome = mFixture.ConfigureHome("lk_bob", "pw");
            string bobWk = Directory.CreateTempSubdirectory().FullName;
            Assert.Equal(0, mFixture.CmAs(bobHome, "wk", "create", "lk_bob_wk", bobWk, "--repository=lk_rep@" + mFixture.Address).Item1);
            Assert.Equal(0, mFixture.CmAs(bobHome, "update", bobWk).Item1);
            (int code, string output) = mFixture.CmAs(bobHome, "co", Path.Combine(bobWk, "pic.psd"));
            Assert.NotEqual(0, code);
            Assert.Contains("exclusively checked out by: \n/pic.psd (wk:lk_rep_wk owner:alice)", output);

            MergeCm.Write(wk, "pic.psd", "img 2\n");
            // The checkin releases the lock, yet bob still cannot check out, as his copy is older
            // than the new revision.
            WorkspaceRun.Ok(mFixture, wk, "ci", "-c", "pic 2", "--all");
            Assert.DoesNotContain("pic.psd", WorkspaceRun.Ok(mFixture, wk, "lock", "list", "--anystatus"));
            // bob's pic.psd is not the latest one now.
            Assert.Contains("don't have the latest version",
                mFixture.CmAs(bobHome, "co", Path.Combine(bobWk, "pic.psd")).Item2);

            WorkspaceRun.Ok(mFixture, wk, "br", "create", "br:/main/art");
            // A lock created on a branch without a checkout is Retained, which the default list
            // hides and --anystatus shows.
            WorkspaceRun.Ok(mFixture, wk, "lock", "create", "br:/main/art", "pic.psd");
            Assert.Matches(@"/main/art\s+\d+\s+Retained\s+alice\s+/pic.psd",
                WorkspaceRun.Ok(mFixture, wk, "lock", "list", "--anystatus"));
            Assert.DoesNotContain("pic.psd", WorkspaceRun.Ok(mFixture, wk, "lock", "list"));
            WorkspaceRun.Ok(mFixture, wk, "lock", "unlock", "pic.psd", "--branch=/main/art");
            Assert.DoesNotContain("pic.psd", WorkspaceRun.Ok(mFixture, wk, "lock", "list", "--anystatus"));
        }

        [Fact]
        public void AMergeChecksOutAFileConflictThatTheServerFindsNothingToLockFor()
        {
            string wk = MergeCm.NewWorkspace(mFixture, "lk_mg");
            // A rule naming the local path: the merge takes a.txt as lockable, the server's
            // filter of repository paths does not.
            lock (mFixture.Server.Store)
                mFixture.Server.Store.AddLockRule("lk_mg:" + Path.Combine(wk, "a.txt"));
            // Both branches change a.txt in different lines, so the merge checks it out; the
            // asserted content shows it merged without a lock stopping it.
            WorkspaceRun.Ok(mFixture, wk, "br", "create", "br:/main/task");
            WorkspaceRun.Ok(mFixture, wk, "switch", "br:/main/task");
            WorkspaceRun.Ok(mFixture, wk, "co", "a.txt");
            MergeCm.Write(wk, "a.txt", "line1 task\nline2\nline3\n");
            WorkspaceRun.Ok(mFixture, wk, "ci", "-c", "task");
            WorkspaceRun.Ok(mFixture, wk, "switch", "br:/main");
            WorkspaceRun.Ok(mFixture, wk, "co", "a.txt");
            MergeCm.Write(wk, "a.txt", "line1\nline2\nline3 main side\n");
            WorkspaceRun.Ok(mFixture, wk, "ci", "-c", "main");

            WorkspaceRun.Ok(mFixture, wk, "merge", "br:/main/task", "--merge", "--conflict-markers");
            Assert.Equal("line1 task\nline2\nline3 main side\n", File.ReadAllText(Path.Combine(wk, "a.txt")));
        }

        readonly RepositoryServerFixture mFixture;
    }
}
