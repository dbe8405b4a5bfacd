using System.Diagnostics;
using System.IO;
using Xunit;

namespace Codice.Tests.L10n
{
    /// <summary>
    /// cm started as a program, with its own empty configuration folder: its messages are the
    /// sentences of the localization files shipped beside it, with their values filled in.
    /// </summary>
    public class CmMessageTextsTests
    {
        [Fact]
        public void MissingConfigurationIsASentenceWithItsPath()
        {
            string cmDll = typeof(Codice.Client.Cm.CommandWithName).Assembly.Location;
            string home = Directory.CreateTempSubdirectory().FullName;

            ProcessStartInfo info = new ProcessStartInfo("dotnet");
            info.ArgumentList.Add(cmDll);
            info.ArgumentList.Add("showcommands");
            info.Environment["HOME"] = home;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            info.RedirectStandardInput = true;

            using (Process cm = Process.Start(info))
            {
                cm.StandardInput.Close();
                string output = cm.StandardOutput.ReadToEnd() + cm.StandardError.ReadToEnd();
                cm.WaitForExit();

                Assert.Contains(
                    "Error: The client configuration " +
                    Path.Combine(home, ".plastic4", "client.conf") +
                    " was not found. Run 'cm configure'",
                    output);
                Assert.DoesNotContain("ErrorClientconfignotfound", output);
            }
        }
    }
}
