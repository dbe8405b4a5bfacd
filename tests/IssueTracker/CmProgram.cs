using System.Diagnostics;
using System.IO;

namespace Codice.Tests.IssueTracker
{
    /// <summary>
    /// Runs the cm program in a folder with a HOME, with the stand-in tracker extension installed
    /// where the tracker name "jira" leads: extensions/jira/jiraextension.dll beside cm.
    /// </summary>
    static class CmProgram
    {
        internal static (int, string) Run(string home, string folder, params string[] args)
        {
            string cmDll = typeof(Codice.Client.Cm.CommandWithName).Assembly.Location;
            InstallExtension(Path.GetDirectoryName(cmDll));

            ProcessStartInfo info = new ProcessStartInfo("dotnet");
            info.ArgumentList.Add(cmDll);
            foreach (string arg in args)
                info.ArgumentList.Add(arg);
            info.Environment["HOME"] = home;
            info.WorkingDirectory = folder;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;

            using (Process cm = Process.Start(info))
            {
                System.Threading.Tasks.Task<string> error = cm.StandardError.ReadToEndAsync();
                string output = cm.StandardOutput.ReadToEnd();
                cm.WaitForExit();
                return (cm.ExitCode, (output + error.Result).Trim());
            }
        }

        static void InstallExtension(string cmDir)
        {
            // Copied aside and moved in place, so a cm started meanwhile reads a whole file.
            string target = Path.Combine(cmDir, "extensions", "jira", "jiraextension.dll");
            string copy = target + "." + Process.GetCurrentProcess().Id + "." + System.Environment.CurrentManagedThreadId;
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(typeof(TrackerExtension.TaskOperationsFactory).Assembly.Location, copy, true);
            File.Move(copy, target, true);
        }
    }
}
