/*
 * Drives cm issuetracker jira status as a separate process against a tab-separated issues file,
 * after configuring the client once in a temporary HOME, and checks the exit code and output of
 * get, update and find.
 */
using System.IO;
using Xunit;

namespace Codice.Tests.IssueTracker
{
    /// <summary>
    /// cm issuetracker jira against the stand-in extension, whose tracker is the file --host names.
    /// </summary>
    public class IssueTrackerCmdTests
    {
        [Fact]
        public void GetUpdateFindReadTheTrackersFile()
        {
            string home = Directory.CreateTempSubdirectory().FullName;
            string issues = Path.Combine(home, "issues.tsv");
            File.WriteAllText(issues, "PRJ-1\tLogin fails\tOpen\nPRJ-2\tCrash\tOpen\nOTH-1\tOther\tOpen\n");
            // A configured client: the tracker's --password is no login to the repository server.
            CmProgram.Run(home, home, "configure", "--language=en", "--workingmode=UPWorkingMode",
                "--user=alice", "--password=secret", "--server=localhost", "--port=8087");

            // Rows are key, title and status; after PRJ-1 is updated to Fixed, find Open returns
            // only PRJ-2, since OTH-1 lies outside project key PRJ.
            Assert.Equal((0, "Open"), Status(home, issues, "get", "PRJ-1"));
            Assert.Equal((0, ""), Status(home, issues, "update", "PRJ-1", "Fixed"));
            Assert.Equal((0, "Fixed"), Status(home, issues, "get", "PRJ-1"));
            Assert.Equal((0, "PRJ-2"), Status(home, issues, "find", "Open"));
            Assert.Equal((1, ""), Status(home, issues, "get", "PRJ-9"));

            // Without --projectkey, get answers the usage and reaches no tracker.
            (int code, string output) = CmProgram.Run(home, home, "issuetracker", "jira", "status",
                "get", "PRJ-1", "--user=alice", "--password=secret", "--host=" + issues);
            Assert.Equal(1, code);
            Assert.Contains("cm issuetracker", output);
        }

        static (int, string) Status(string home, string issues, params string[] args)
        {
            // Seven fixed arguments surround the caller's: for get PRJ-1 the array has nine,
            // command words first and options last.
            string[] all = new string[args.Length + 7];
            all[0] = "issuetracker";
            all[1] = "jira";
            all[2] = "status";
            args.CopyTo(all, 3);
            all[args.Length + 3] = "--user=alice";
            all[args.Length + 4] = "--password=secret";
            all[args.Length + 5] = "--host=" + issues;
            all[args.Length + 6] = "--projectkey=PRJ";
            return CmProgram.Run(home, home, all);
        }
    }
}
