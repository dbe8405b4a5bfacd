/*
 * Chooses the platform's opening program and starts it with the path as its only argument.
 */
using System.Diagnostics;

using Codice.Utils;

namespace PlasticGui
{
    public static class FileSystemOperation
    {
        /// <summary>
        /// Opens the path in the platform's file manager.
        /// </summary>
        public static void OpenInExplorer(string path)
        {
            string program = PlatformIdentifier.IsWindows() ? "explorer.exe" :
                PlatformIdentifier.IsMac() ? "open" : "xdg-open";

            ProcessStartInfo startInfo = new ProcessStartInfo(program);
            // ArgumentList passes the path as one argument, so spaces in it need no quoting.
            startInfo.ArgumentList.Add(path);
            startInfo.UseShellExecute = false;

            // The returned Process is disposed at once; the program is not waited on.
            using (Process.Start(startInfo))
            {
            }
        }
    }
}
