/*
 * Exercises server administration through cm. It covers purging old revisions of one file
 * extension, archiving a revision to an outside folder and restoring it, read-only mode, chkdb and
 * iostats. The purge and archive tests build their own repository through
 * NewWorkspaceWithThreeChangesets, so the changesets cs:1 to cs:3 they name hold known contents.
 * Read-only mode and the externaldata.conf catalog would affect other tests on the shared server,
 * so each is undone in a finally block.
 */
using System;
using System.IO;
using Xunit;

using Codice.Tests.Server;
using Codice.Tests.Workspace;

namespace Codice.Tests.Security
{
    /// <summary>
    /// cm purge, cm archive (and restore), cm admin readonly, cm chkdb and cm iostats against the
    /// stand-in repository server.
    /// </summary>
    [Collection("RepositoryServer")]
    public class AdministrationTests
    {
        public AdministrationTests(RepositoryServerFixture fixture)
        {
            mFixture = fixture;
        }

        [Fact]
        public void APurgeRemovesTheOldRevisionsOfAFileTypeButTheHeads()
        {
            string wk = NewWorkspaceWithThreeChangesets("pu_rep");
            // The cutoff date has whole-second precision, so it is set one second ahead and the
            // thread then sleeps past it; this puts all three checkins before the cutoff.
            string date = DateTime.Now.AddSeconds(1).ToString("yyyy-MM-dd HH:mm:ss");
            System.Threading.Thread.Sleep(1100);
            // register prints the id of the new purge, used by show, execute and history.
            string id = WorkspaceRun.Ok(mFixture, wk, "purge", "register", ".bin", date).Trim();

            string output = WorkspaceRun.Ok(mFixture, wk, "purge", "show", id, "--verbose");
            Assert.Contains("Status: ReadyToPurge", output);
            // Only the two older revisions count, "one\n" and "two\n" at 4 bytes each, giving 8;
            // the head in cs:3 is kept, and b.txt is skipped as it is not .bin.
            Assert.Contains("/a.bin: (2 revisions, 8 bytes)", output);
            Assert.Contains("cs:2, size 4 bytes, br:/main, by alice", output);
            Assert.DoesNotContain("b.txt", output);

            (int code, string executed) = SecurityRun.CmTyping(
                mFixture.Home, wk, "y\n", false, "purge", "execute", id);
            Assert.True(code == 0, executed);
            Assert.Contains("The purge started.", executed);
            Assert.Contains(id + " PurgeCompleted", WorkspaceRun.Ok(mFixture, wk, "purge", "history"));

            (code, output) = WorkspaceRun.Cm(mFixture, wk, "cat", "rev:a.bin#cs:1");
            Assert.Equal(1, code);
            Assert.Contains("was purged", output);
            Assert.Equal("three", WorkspaceRun.Ok(mFixture, wk, "cat", "rev:a.bin#cs:3").Trim());
        }

        [Fact]
        public void AnArchivedRevisionIsReadFromItsFolderAndRestored()
        {
            string wk = NewWorkspaceWithThreeChangesets("ar_rep");
            string folder = Directory.CreateTempSubdirectory().FullName;
            // The catalog sits in the fixture HOME's .plastic4 folder, where cm looks for its
            // configuration.
            string catalog = SecurityRun.ConfigFile(mFixture.Home, "externaldata.conf");

            // The archived data is written to files named from the given path; the comment becomes
            // part of the message shown when the data is missing.
            WorkspaceRun.Ok(mFixture, wk, "archive", "rev:a.bin#cs:2",
                "--file=" + Path.Combine(folder, "old"), "-c=old builds");
            Assert.Single(Directory.GetFiles(folder, "old-*"));
            (int code, string output) = WorkspaceRun.Cm(mFixture, wk, "cat", "rev:a.bin#cs:2");
            Assert.Equal(1, code);
            Assert.Contains("(old builds) cannot be retrieved", output);

            try
            {
                // Listing the folder in externaldata.conf lets cat read the archived revision;
                // restore then copies it back into the repository.
                File.WriteAllText(catalog, folder + "\n");
                Assert.Equal("two", WorkspaceRun.Ok(mFixture, wk, "cat", "rev:a.bin#cs:2").Trim());
                WorkspaceRun.Ok(mFixture, wk, "archive", "--restore", "rev:a.bin#cs:2");
            }
            finally
            {
                // The catalog is removed in finally so no other test sees it.
                File.Delete(catalog);
            }
            // The revision still reads after the catalog is gone, which proves the restore worked.
            Assert.Equal("two", WorkspaceRun.Ok(mFixture, wk, "cat", "rev:a.bin#cs:2").Trim());
        }

        [Fact]
        public void ReadonlyChkdbAndIostatsWorkOnTheServer()
        {
            Assert.Contains("is not in read-only mode",
                SecurityRun.Ok(mFixture, "admin", "readonly", "status"));
            string wk = WorkspaceRun.NewCheckedInWorkspace(mFixture, "ro_wk_rep", "ro_wk");
            // a.txt is changed before read-only mode starts so the checkin below has something to
            // send.
            File.WriteAllText(Path.Combine(wk, "a.txt"), "changed\n");
            try
            {
                SecurityRun.Ok(mFixture, "admin", "readonly", "enter", mFixture.Address);
                Assert.Contains("is in read-only mode",
                    SecurityRun.Ok(mFixture, "admin", "readonly", "status"));
                (int code, string output) = mFixture.Cm("repo", "create", mFixture.Address, "ro_rep");
                Assert.Equal(1, code);
                Assert.Contains("The server is in read-only mode.", output);
                (code, output) = WorkspaceRun.Cm(mFixture, wk, "ci", "-c", "ro", "--applychanged");
                Assert.Contains("The server is in read-only mode.", output);
                (code, output) = WorkspaceRun.Cm(mFixture, wk, "br", "create", "br:/main/ro");
                Assert.Contains("The server is in read-only mode.", output);
            }
            finally
            {
                // leave runs through Cm, not Ok, so a failing leave cannot hide the real failure.
                mFixture.Cm("admin", "readonly", "leave");
            }
            // The name refused in read-only mode is accepted once the server is writable again.
            SecurityRun.Ok(mFixture, "repo", "create", mFixture.Address, "ro_rep");

            string checks = SecurityRun.Ok(mFixture, "chkdb");
            Assert.Contains("ro_rep@" + mFixture.Address, checks);
            Assert.DoesNotContain("not found", checks);

            // Upload and download tests of 8 MB; each regex needs a numeric speed followed by the
            // 8MB total.
            string stats = SecurityRun.Ok(mFixture, "iostats", "127.0.0.1:" + mFixture.Server.Port,
                "--serverUploadTest", "--serverDownloadTest", "--netTotalMB=8");
            Assert.Matches("Upload speed += [0-9.]+ Mbps.+ 8MB", stats);
            Assert.Matches("Download speed = [0-9.]+ Mbps.+ 8MB", stats);
        }

        // a.bin in cs:1 ("one"), cs:2 ("two") and cs:3 ("three"); b.txt in cs:1.
        string NewWorkspaceWithThreeChangesets(string rep)
        {
            string wk = WorkspaceRun.NewWorkspace(mFixture, rep, "wk_" + rep, true);
            File.WriteAllText(Path.Combine(wk, "a.bin"), "one\n");
            File.WriteAllText(Path.Combine(wk, "b.txt"), "doc\n");
            WorkspaceRun.Ok(mFixture, wk, "add", "a.bin", "b.txt");
            WorkspaceRun.Ok(mFixture, wk, "ci", "-c", "first");
            // co marks a.bin as checked out before it is rewritten so the following ci includes
            // it; the two passes add cs:2 and cs:3.
            foreach (string content in new string[] { "two", "three" })
            {
                WorkspaceRun.Ok(mFixture, wk, "co", "a.bin");
                File.WriteAllText(Path.Combine(wk, "a.bin"), content + "\n");
                WorkspaceRun.Ok(mFixture, wk, "ci", "-c", content);
            }
            return wk;
        }

        readonly RepositoryServerFixture mFixture;
    }
}
