/*
 * Console command that collects workspace paths and modifier flags and passes them to
 * UncoUnchangedCmdImpl. Each positional path is resolved by PathResolver, which follows symlinks
 * only with --symlink, and cloaked paths are dropped. -R/-r/--recursive and --silent become flags,
 * and the workspace is taken from the current directory. Objects reported back by the
 * implementation reach DoDisplayObject, which formats them with the --format string stored in
 * mOutputFormat.
 */
using Codice.Client.BaseCommands;
using Config = Codice.Client.BaseCommands.Config;
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.CM.Common;

namespace Codice.Client.Cm.Commands
{
    internal class UncoUnchangedCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_UNDOCHECKOUTUNCHANGED");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_UNDOCHECKOUTUNCHANGED");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_UNDOCHECKOUTUNCHANGED");
        }

        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier notifier = this;

            if (!CheckCommandOptions.Check(cla, GetOptions(), out string errorOption))
            {
                notifier.NotifyError(errorOption);
                return 1;
            }

            // Reads the machine-readable options that GetOptions added to the allowed list.
            ReadMachineReadableOptions(cla);

            // mOutputFormat must be set before the implementation runs, because DoDisplayObject
            // formats every message with it; its placeholders are named message and code.
            mOutputFormat = FormatString.GetInfoFormatString(
                cla["--format"],
                BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.PRINT_FORMAT_MESSAGE),
                "message", "code");

            bool bProcessSymlinks = cla["--symlink"] != null;
            System.Collections.Generic.List<string> paths = new System.Collections.Generic.List<string>();
            string sPath;
            var pathResolver = new PathResolver();
            // Cloaked paths are skipped silently, so arguments that are all cloaked produce an
            // empty list that is still passed on.
            var cloakedFilesFilter = new CloakedFilesFilter(Config.GlobalConfig.Instance, true);
            while ((sPath = cla.ReadArgument()) != null)
            {
                sPath = pathResolver.GetPath(sPath, bProcessSymlinks);
                if (cloakedFilesFilter.IsCloaked(sPath))
                    continue;

                paths.Add(sPath);
            }

            UncoUnchangedModifiers modifier = UncoUnchangedModifiers.None;

            if (cla.IsRecursive())
            {
                modifier |= UncoUnchangedModifiers.Recursive;
            }

            if (cla["--silent"] != null)
            {
                modifier |= UncoUnchangedModifiers.Silent;
            }

            // The workspace comes from the current directory, not from the given paths.
            WorkspaceInfo wkInfo = GetWorkspaceFromPath(CurrentDirectory.Get());
            UncoUnchangedCmdImpl cmdImpl =
                new UncoUnchangedCmdImpl(notifier);

            cmdImpl.UncoUnchanged(wkInfo, paths, modifier);

            return 0;
        }

        protected override void DoDisplayObject(object obj)
        {
            // Only strings are printed and other objects are ignored; the code placeholder always
            // receives 0.
            if (obj is string)
            {
                NotifyMessage(
                    string.Format(mOutputFormat, obj.ToString(), 0));
            }
        }

        protected string mOutputFormat;

        static System.Collections.Generic.List<string> GetOptions()
        {
            var options = new System.Collections.Generic.List<string> {
                "--format",
                "--silent",
                "-R",
                "-r",
                "--recursive",
                "--symlink"
            };

            // Appends the machine-readable option names so the option check in Execute accepts
            // them.
            KnownCommandOptions.MachineReadable.Add(options);

            return options;
        }
    }
}
