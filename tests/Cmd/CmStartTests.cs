using System.Diagnostics;
using System.IO;
using Xunit;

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
                string output = cm.StandardOutput.ReadToEnd();
                cm.WaitForExit();

                Assert.Equal(0, cm.ExitCode);
                Assert.Contains("Essential commands:", output);
                Assert.Matches(@"(?m)^checkin\s+ci\s+Stores changes in the repository\.", output);
            }
        }
    }
}
