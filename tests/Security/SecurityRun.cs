using System.Diagnostics;
using System.IO;
using Xunit;

using Codice.Tests.Server;

namespace Codice.Tests.Security
{
    /// <summary>
    /// The cm program run with what a user types (its input, or keys on a terminal for the
    /// commands that read keys), and the users the security tests add to the fixture's server.
    /// </summary>
    static class SecurityRun
    {
        internal static string CmPath
        {
            get { return typeof(Codice.Client.Cm.CommandWithName).Assembly.Location; }
        }

        internal static string Ok(RepositoryServerFixture fixture, params string[] args)
        {
            (int code, string output) = fixture.Cm(args);
            Assert.True(code == 0, string.Join(" ", args) + ": " + output);
            return output;
        }

        // A user the server knows from now on.
        internal static void AddUser(RepositoryServerFixture fixture, string user, string password)
        {
            lock (fixture.Server.Store)
                fixture.Server.Store.Users[user] = password;
        }

        // Runs cm in dir with HOME = home, typing input; on a terminal (util-linux script) if
        // keys are read.
        internal static (int, string) CmTyping(
            string home, string dir, string input, bool onTerminal, params string[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo(onTerminal ? "script" : "dotnet");
            if (onTerminal)
            {
                info.ArgumentList.Add("-qec");
                info.ArgumentList.Add("dotnet '" + CmPath + "' " + string.Join(" ", args));
                info.ArgumentList.Add("/dev/null");
            }
            else
            {
                info.ArgumentList.Add(CmPath);
                foreach (string arg in args)
                    info.ArgumentList.Add(arg);
            }
            info.Environment["HOME"] = home;
            info.WorkingDirectory = dir ?? home;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            info.RedirectStandardInput = true;

            using (Process cm = Process.Start(info))
            {
                cm.StandardInput.Write(input);
                cm.StandardInput.Close();
                System.Threading.Tasks.Task<string> error = cm.StandardError.ReadToEndAsync();
                string output = cm.StandardOutput.ReadToEnd();
                cm.WaitForExit();
                return (cm.ExitCode, output + error.Result);
            }
        }

        internal static string ConfigFile(string home, string name)
        {
            return Path.Combine(home, ".plastic4", name);
        }
    }
}
