/*
 * Searches the PATH directories in order, splitting on ';', and returns the first combined path
 * where exeName exists as a file.
 */
using System;
using System.IO;

namespace Codice.Utils
{
    public static class FindExecutable
    {
        public static string LocateInPathEnvironentVariable(string exeName)
        {
            var pathValues = System.Environment.GetEnvironmentVariable("PATH").Split(';');

            foreach (var pathValue in pathValues)
            {
                string fullPath = Path.Combine(pathValue, exeName);

                if (File.Exists(Path.Combine(pathValue, exeName)))
                    return fullPath;
            }

            // An empty string, not null, means no directory contained the file.
            return string.Empty;
        }
    }
}
