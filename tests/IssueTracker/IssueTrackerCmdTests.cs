using System.Diagnostics;
using System.IO;
using Xunit;

namespace Codice.Tests.IssueTracker
{
    /// <summary>
    /// cm issuetracker started as a program, with the stand-in extension installed where the
    /// tracker name "jira" leads (extensions/jira/jiraextension.dll beside cm).
    /// </summary>
    public class IssueTrackerCmdTests
    {
        [Fact]
        public void GetUpdateFindReadTheTrackersFile()
        {
            string home = Directory.CreateTempSubdirectory().FullName;
            string issues = Path.Combine(home, "issues.tsv");
            File.WriteAllText(issues, "PRJ-1\tLogin fails\tOpen\nPRJ-2\tCrash\tOpen\nOTH-1\tOther\tOpen\n");
            string[] auth = { "--user=alice", "--password=secret", "--host=" + issues };

            Assert.Equal((0, "Open"), Cm(home, "status", "get", "PRJ-1", auth, "--projectkey=PRJ"));
            Assert.Equal((0, ""), Cm(home, "status", "update", "PRJ-1", auth, "--projectkey=PRJ", "Fixed"));
            Assert.Equal((0, "Fixed"), Cm(home, "status", "get", "PRJ-1", auth, "--projectkey=PRJ"));
            Assert.Equal((0, "PRJ-2"), Cm(home, "status", "find", "Open", auth, "--projectkey=PRJ"));
            Assert.Equal((1, ""), Cm(home, "status", "get", "PRJ-9", auth, "--projectkey=PRJ"));
            // get without --projectkey answers the usage and reaches no tracker
            Assert.Equal(1, Cm(home, "status", "get", "PRJ-1", auth, null).Item1);
        }

        static (int, string) Cm(
            string home, string group, string op, string arg, string[] auth,
            string projectKey, string arg2 = null)
        {
            string cmDll = typeof(Codice.Client.Cm.CommandWithName).Assembly.Location;
            InstallExtension(Path.GetDirectoryName(cmDll));

            ProcessStartInfo info = new ProcessStartInfo("dotnet");
            foreach (string a in new[] { cmDll, "issuetracker", "jira", group, op, arg, arg2 })
                if (a != null) info.ArgumentList.Add(a);
            foreach (string a in auth)
                info.ArgumentList.Add(a);
            if (projectKey != null)
                info.ArgumentList.Add(projectKey);
            info.Environment["HOME"] = home;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;

            using (Process cm = Process.Start(info))
            {
                string output = cm.StandardOutput.ReadToEnd();
                cm.StandardError.ReadToEnd();
                cm.WaitForExit();
                return (cm.ExitCode, output.Trim());
            }
        }

        static void InstallExtension(string cmDir)
        {
            string target = Path.Combine(cmDir, "extensions", "jira", "jiraextension.dll");
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(typeof(TrackerExtension.TaskOperationsFactory).Assembly.Location, target, true);
        }
    }
}
