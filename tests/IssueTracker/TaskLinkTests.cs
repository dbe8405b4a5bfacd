/*
 * Runs the cm program against the shared repository server to link a changeset to an issue through
 * a tracker extension that reads and rewrites a tab-separated issue file. It then lists tasks for
 * a changeset, changesets for a task, and branches for a task. ConfigureExtension runs before any
 * linktask call, because it edits the client.conf that ConfigureHome wrote and places the tracker
 * settings in a folder keyed by the server address.
 */
using System.IO;
using Xunit;

using Codice.Tests.Server;

namespace Codice.Tests.IssueTracker
{
    /// <summary>
    /// cm linktask and cm gettaskbranches in a workspace of the stand-in repository server, with
    /// the stand-in tracker extension in the client configuration.
    /// </summary>
    [Collection("RepositoryServer")]
    public class TaskLinkTests
    {
        public TaskLinkTests(RepositoryServerFixture fixture)
        {
            mFixture = fixture;
        }

        [Fact]
        public void LinkedTasksAreListedAndTaskBranchesFound()
        {
            string server = mFixture.Address;
            string home = mFixture.ConfigureHome("alice", "secret");
            string wk = Directory.CreateTempSubdirectory().FullName;
            string issues = Path.Combine(home, "issues.tsv");
            // Each line is key, summary and status; the extension appends the linked changeset as
            // a fourth field, as the File.ReadAllText assertions below check.
            File.WriteAllText(issues, "PRJ-1\tLogin fails\tOpen\nPRJ-2\tCrash\tOpen\n");
            ConfigureExtension(home, server, issues);

            Assert.Equal(0, CmProgram.Run(home, home, "repo", "create", server, "it_link").Item1);
            Assert.Equal(0, CmProgram.Run(home, home, "workspace", "create", "it_link", wk,
                "--repository=it_link@" + server).Item1);

            // Linking prints nothing on success; the listings below read the link back in both
            // directions, with the changeset spec expanded to repository and server.
            Assert.Equal((0, ""), CmProgram.Run(home, wk, "linktask", "cs:0", "jira", "PRJ-1"));
            Assert.Equal((0, "PRJ-1"), CmProgram.Run(home, wk, "linktask", "--tasklist", "cs:0", "jira"));
            Assert.Equal((0, "cs:0@rep:it_link@repserver:" + server),
                CmProgram.Run(home, wk, "linktask", "--changesetlist", "PRJ-1", "jira"));
            // A task with no link lists nothing and still exits 0.
            Assert.Equal((0, ""), CmProgram.Run(home, wk, "linktask", "--changesetlist", "PRJ-2", "jira"));
            Assert.Contains("PRJ-1\tLogin fails\tOpen\tcs:0@it_link@" + server, File.ReadAllText(issues));

            // A changeset of another repository is recorded with that repository.
            Assert.Equal(0, CmProgram.Run(home, home, "repo", "create", server, "it_link_other").Item1);
            Assert.Equal((0, ""), CmProgram.Run(home, wk, "linktask", "cs:0@it_link_other@" + server, "jira", "PRJ-2"));
            Assert.Contains("PRJ-2\tCrash\tOpen\tcs:0@it_link_other@" + server, File.ReadAllText(issues));

            // The branch prefix "task" comes from the extension's configuration: task7 is 7.
            foreach (string branch in new[] { "task7", "task17", "fix7" })
                Assert.Equal(0, CmProgram.Run(home, wk, "branch", "create", "br:/main/" + branch).Item1);
            // Of the three branches, only task7 comes back: task17 has the prefix but its number
            // is 17, and fix7 lacks the prefix.
            Assert.Equal((0, "br:/main/task7@rep:it_link@" + server),
                CmProgram.Run(home, wk, "gettaskbranches", "task7"));
        }

        static void ConfigureExtension(string home, string server, string issues)
        {
            string clientConf = Path.Combine(home, ".plastic4", "client.conf");
            File.WriteAllText(clientConf, File.ReadAllText(clientConf).Replace("</ClientConfigData>",
                "<Extensions><Extension AssemblyFile=\"extensions/jira/jiraextension.dll\" /></Extensions></ClientConfigData>"));

            // The tracker folder name is the server address with colons made underscores; for
            // example host:1234 becomes host_1234.
            string folder = Path.Combine(home, ".plastic4", "issuetrackers", server.Replace(':', '_'), "allrepos");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "trackerstandin.conf"),
                "WorkingMode=TaskOnBranch\nName=Host;Value=" + issues + ";Type=Url;IsGlobal=False\n" +
                "Name=BranchPrefix;Value=task;Type=Prefix;IsGlobal=False\n");
        }

        readonly RepositoryServerFixture mFixture;
    }
}
