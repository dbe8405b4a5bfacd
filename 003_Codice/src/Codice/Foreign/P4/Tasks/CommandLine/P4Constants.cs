/*
 * Shared constants for driving the p4 command line. TEMP_FOLDER is a P4 subfolder of the temp
 * path, computed at runtime and so static rather than const.
 */
using System.IO;

namespace Codice.Foreign.P4.Tasks.CommandLine
{
    public class P4Constants
    {
        internal const int NUM_THREADS = 4;
        internal const string P4_CLIENT_NAME = "P4TempSync";
        public const string P4_EXECUTABLE = "p4";
        public const string P4_VERSION_ARG = "-V";
        public static string TEMP_FOLDER =
            Path.Combine(Path.GetTempPath(), "P4");
    }
}
