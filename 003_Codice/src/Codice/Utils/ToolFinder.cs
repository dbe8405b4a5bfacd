using System.Collections.Generic;
using System.IO;

namespace Codice.Utils
{
    /// <summary>
    /// Finds an external tool: first in the given installation folders, then in PATH. Returns
    /// null when neither holds it.
    /// </summary>
    public static class ToolFinder
    {
        public static string ObtainToolCommand(string exeName, List<string> installationPaths)
        {
            foreach (string installationPath in installationPaths)
            {
                string candidate = Path.Combine(installationPath, exeName);
                if (File.Exists(candidate))
                    return candidate;
            }

            string inPath = FindExecutable.LocateInPathEnvironentVariable(exeName);
            return string.IsNullOrEmpty(inPath) ? null : inPath;
        }
    }
}
