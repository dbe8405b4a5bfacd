/*
 * Removes private files through RmPrivateCmdImpl. Execute allows only the recursive, dry-run,
 * verbose and ignored options and reads every remaining argument as a path. It passes the paths
 * and the options from GetOptions to RemovePrivateFiles, whose return value becomes the exit code.
 * With no paths it prints usage and returns 1.
 */
using Codice.CM.Common;
using Codice.Client.BaseCommands;
using Codice.Client.Commands;
using Codice.Client.Common;

namespace Codice.Client.Cm.Commands
{
    internal class RmPrivateCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_REMOVE_PRIVATE");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_REMOVE_PRIVATE");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_REMOVE_PRIVATE");
        }

        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier notifier = this;

            string[] options = { "-R", "-r", "--recursive", "--dry-run", "--verbose", "--ignored" };
            string strError;
            if (!CheckCommandOptions.Check(cla, options, out strError))
            {
                notifier.NotifyError(strError);
                return 1;
            }

            System.Collections.Generic.List<string> argsPaths =
                new System.Collections.Generic.List<string>();
            string arg;
            while ((arg = cla.ReadArgument()) != null)
            {
                argsPaths.Add(arg);
            }

            if (argsPaths.Count == 0)
            {
                notifier.NotifyError(GetUsage(cla));
                return 1;
            }

            RmPrivateCmdImpl rmCmd = new RmPrivateCmdImpl(notifier);
            return rmCmd.RemovePrivateFiles(argsPaths.ToArray(), GetOptions(cla));
        }

        /// <summary>
        /// Recursion comes from cla.IsRecursive. Each other flag is true whenever its option is
        /// present, whatever value it carries.
        /// </summary>
        static RmPrivateCmdImpl.Options GetOptions(CommandLineArguments cla)
        {
            RmPrivateCmdImpl.Options options = new RmPrivateCmdImpl.Options();
            options.Recursive = cla.IsRecursive();
            options.DryRun = cla["--dry-run"] != null;
            options.Verbose = cla["--verbose"] != null;
            options.DeleteIgnored = cla["--ignored"] != null;
            return options;
        }
    }
}
