/*
 * Runs the find-private command. It validates the recursion and --exclusions options and resolves
 * the path from the first argument, or from the current directory. It requires that path to be an
 * existing directory, then passes the workspace, path, recursion flag, exclusions flag and a fixed
 * true to FindPrivateCmdImpl, with this command as notifier.
 */
using Codice.Client.BaseCommands;
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.CM.Common;
using System.IO;

namespace Codice.Client.Cm.Commands
{
    internal class FindPrivateCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_FINDPRIVATE");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_FINDPRIVATE");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_FINDPRIVATE");
        }

        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier notifier = this;

            string[] optionsList = {
                "-R",
                "-r",
                "--recursive",
                "--exclusions"
            };

            string error;
            if (!CheckCommandOptions.Check(cla, optionsList, out error))
            {
                notifier.NotifyError(error);
                return ExitCode.CommandFailed;
            }

            // Only the first positional argument is read; without one, the search starts at the
            // current directory.
            string path = cla.ReadArgument();
            if (path == null)
                path = CurrentDirectory.Get();

            // The path is converted before the existence check, so a converted path that is
            // missing, or that names a file and not a directory, throws CmException with that
            // path.
            path = Platform.GetPath(path);
            if (!Directory.Exists(path))
                throw new CmException("CMD_GENERIC_ITEMDOESNOTEXIST", path);

            WorkspaceInfo wkInfo = GetWorkspaceFromPath(path);

            FindPrivateCmdImpl findPrivateCmd = new FindPrivateCmdImpl(notifier);

            // --exclusions is passed only as present or absent; its value is not used.
            findPrivateCmd.FindPrivate(
                wkInfo, 
                path, 
                cla.IsRecursive(), 
                cla["--exclusions"] != null, 
                true);

            return ExitCode.Success;
        }

        public FindPrivateCmd()
        {
        }
    }
}
