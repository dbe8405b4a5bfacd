using System.IO;
using System.Linq;

using Codice.CM.Common;
using Codice.Utils;

namespace VcsTray
{
    /// <summary>
    /// The file through which a second launch hands its command line to the running instance,
    /// which watches the file and runs what is written into it.
    /// </summary>
    internal static class CommandFile
    {
        internal static string GetCommandFilePath()
        {
            return ConfigFileLocation.GetConfigFilePath(COMMAND_FILE_NAME);
        }

        /// <summary>
        /// Each argument quoted, so that ArgumentsParser splits the line into the same arguments.
        /// </summary>
        internal static string BuildQuotedArguments(string[] args)
        {
            return string.Join(" ", args.Select(arg => "\"" + arg + "\""));
        }

        internal static string ReadCommand(string commandFilePath)
        {
            return File.ReadAllText(commandFilePath);
        }

        internal static void WriteCommand(string commandFilePath, string command)
        {
            File.WriteAllText(commandFilePath, command);
        }

        internal static void RunForceSyncCommandForWorkspace(
            string commandFilePath, string organization, RepId workspace)
        {
            WriteCommand(commandFilePath, BuildQuotedArguments(new string[]
            {
                "--force-sync",
                "--organization=" + organization,
                "--workspace-id=" + workspace
            }));
        }

        const string COMMAND_FILE_NAME = "alvolia.command";
    }
}
