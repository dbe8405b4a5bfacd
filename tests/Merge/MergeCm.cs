using System.Diagnostics;
using System.IO;
using Xunit;

using Codice.Tests.Server;

namespace Codice.Tests.Merge
{
    /// <summary>
    /// Runs cm as the fixture does, but from a folder (a workspace), as the commands that take
    /// the current workspace need; and makes a repository with a workspace on it.
    /// </summary>
    internal static class MergeCm
    {
        internal static (int, string) In(RepositoryServerFixture fixture, string dir, params string[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo("dotnet");
            info.ArgumentList.Add(typeof(Codice.Client.Cm.CommandWithName).Assembly.Location);
            foreach (string arg in args)
                info.ArgumentList.Add(arg);
            info.Environment["HOME"] = fixture.Home;
            info.WorkingDirectory = dir;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            info.RedirectStandardInput = true;

            using (Process cm = Process.Start(info))
            {
                cm.StandardInput.Close();
                System.Threading.Tasks.Task<string> error = cm.StandardError.ReadToEndAsync();
                string output = cm.StandardOutput.ReadToEnd();
                cm.WaitForExit();
                return (cm.ExitCode, output + error.Result);
            }
        }

        // Runs cm in the folder and asserts that it succeeded; answers what it printed.
        internal static string Ok(RepositoryServerFixture fixture, string dir, params string[] args)
        {
            (int code, string output) = In(fixture, dir, args);
            Assert.True(code == 0, string.Join(" ", args) + ": " + output);
            return output;
        }

        // A new repository and a workspace on it holding a.txt and b.txt in cs:1.
        internal static string NewWorkspace(RepositoryServerFixture fixture, string rep)
        {
            string wk = Directory.CreateTempSubdirectory().FullName;
            Ok(fixture, wk, "repo", "create", fixture.Address, rep);
            Ok(fixture, wk, "wk", "create", rep + "_wk", wk, "--repository=" + rep + "@" + fixture.Address);
            Write(wk, "a.txt", "line1\nline2\nline3\n");
            Write(wk, "b.txt", "b1\n");
            Ok(fixture, wk, "add", "a.txt", "b.txt");
            Ok(fixture, wk, "ci", "-c", "first");
            return wk;
        }

        internal static void Write(string wk, string name, string content)
        {
            File.WriteAllText(Path.Combine(wk, name), content);
        }
    }
}
