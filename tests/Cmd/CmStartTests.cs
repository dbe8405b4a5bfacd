/*
 * Runs cm in two ways, each with a fresh temporary home. The first starts the built assembly
 * through dotnet with HOME set. The second calls CmProgram.Run twice with the same configure
 * arguments and checks that a DownloadPoolSize of 2, added to client.conf between the runs,
 * survives.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

using Codice.Tests.IssueTracker;

namespace Codice.Tests.Cmd
{
    /// <summary>
    /// cm started as a program, as a user starts it, with its own configuration folder.
    /// </summary>
    public class CmStartTests
    {
        [Fact]
        public void HelpListsTheEssentialCommands()
        {
            string cmDll = typeof(Codice.Client.Cm.CommandWithName).Assembly.Location;
            string home = Directory.CreateTempSubdirectory().FullName;

            ProcessStartInfo info = new ProcessStartInfo("dotnet");
            info.ArgumentList.Add(cmDll);
            info.ArgumentList.Add("help");
            info.Environment["HOME"] = home;
            info.RedirectStandardOutput = true;

            using (Process cm = Process.Start(info))
            {
                // Output is read to the end before waiting, because a child blocked on a full
                // stdout pipe would never exit.
                string output = cm.StandardOutput.ReadToEnd();
                cm.WaitForExit();

                Assert.Equal(0, cm.ExitCode);
                Assert.Contains("Essential commands:", output);
                Assert.Matches(@"(?m)^checkin\s+ci\s+Stores changes in the repository\.", output);
            }
        }

        [Fact]
        public void ConfigureAgainKeepsADownloadPoolSizeOfTwo()
        {
            string home = Directory.CreateTempSubdirectory().FullName;
            string[] configure = { "configure", "--language=en", "--workingmode=UPWorkingMode",
                "--user=alice", "--password=secret", "--server=localhost", "--port=8087" };
            Assert.Equal(0, CmProgram.Run(home, home, configure).Item1);

            string conf = Path.Combine(home, ".plastic4", "client.conf");
            // The element goes just before the closing root tag, so it becomes a child of
            // ClientConfigData.
            File.WriteAllText(conf, File.ReadAllText(conf).Replace("</ClientConfigData>",
                "<DownloadPoolSize>2</DownloadPoolSize></ClientConfigData>"));
            Assert.Equal(0, CmProgram.Run(home, home, configure).Item1);

            Assert.Contains("<DownloadPoolSize>2</DownloadPoolSize>", File.ReadAllText(conf));
        }
    }
}
