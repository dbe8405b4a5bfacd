using System.Diagnostics;
using System.IO;

using Codice.Utils;

namespace Codice.Client.BaseCommands
{
    public class ProcessExecutor
    {
        /// <summary>
        /// Returns true right after start when not waiting. When waiting, only exit code 0 counts
        /// as success.
        /// </summary>
        public static bool Execute(
            string program,
            string args,
            bool bWait,
            bool bNoWindow)
        {
            Process process = new Process();

            process.StartInfo.FileName = program;
            process.StartInfo.Arguments = args;

            process.StartInfo.UseShellExecute = false;
            process.StartInfo.CreateNoWindow = bNoWindow;

            // MONO_PATH can break executables, such as git to point to shared objects,
            // among other things. Since it is not used by .NET, set to empty to remove it.
            process.StartInfo.EnvironmentVariables["MONO_PATH"] = string.Empty;

            try {
                process.Start();
            } catch (System.Exception) {   // fallback to the actual app path
                process.StartInfo.FileName = Path.Combine(ApplicationLocation.GetAppPath(), program);
                process.Start();
            }

            try
            {
                if (!bWait)
                    return true;

                process.WaitForExit();

                return process.ExitCode == 0;
            }
            finally
            {
                process.Close();
            }
        }
    }
}
