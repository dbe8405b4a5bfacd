/*
 * Implements the apply-local command. It checks the options, collects the target paths or falls
 * back to the current workspace root, builds ApplyLocalChangesOptions and runs
 * ApplyLocalChangesCmdImpl. When the run reports dependencies they are printed and the command
 * returns 1 without printing changes; otherwise the applied changes are printed and it returns 0.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.Client.BaseCommands;
using Codice.Client.Commands;
using Codice.Client.Common;

namespace Codice.Client.Cm.Commands
{
    internal class ApplyLocalChangesCmd : BaseConsoleCmd
    {
        /// <summary>
        /// Used when no change type was selected on the command line; it is the same set that -a or
        /// --all selects.
        /// </summary>
        const ChangeTypes DEFAULT_TYPES_TO_APPLY = ChangeTypes.Changed |
            ChangeTypes.LocallyDeleted | ChangeTypes.LocallyMoved;

        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_APPLYLOCAL");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_APPLYLOCAL");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_APPLYLOCAL");
        }

        /// <summary>
        /// Translates the flags only: --dependencies, the moved-matching options, and -a or --all
        /// as change types. With neither -a nor --all, TypesToApply stays None, and ParseOptions
        /// then replaces it with the default.
        /// </summary>
        internal static ApplyLocalChangesOptions GetApplyLocalChangesOptions(
            CommandLineArguments cla)
        {
            ApplyLocalChangesOptions result = new ApplyLocalChangesOptions();
            result.bIncludeDependencies = cla["--dependencies"] != null;
            result.MatchingOptions = BuildMovedMatchingOptions.FromCla(cla);
            result.TypesToApply = ChangeTypes.None;

            if (cla["-a"] != null || cla["--all"] != null)
                result.TypesToApply |= ChangeTypes.Changed | ChangeTypes.LocallyDeleted | ChangeTypes.LocallyMoved;

            return result;
        }

        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier notifier = this;

            if (!CheckCommandOptions.Check(cla, GetOptions(), out string err))
            {
                notifier.NotifyError(err);
                return 1;
            }

            List<string> targetPaths = CommandLinePaths.ReadAndFilterPaths(
                cla, /*bCheckCwd*/false);

            WorkspaceInfo wkInfo;

            // No paths means the whole current workspace; otherwise the workspace is taken from
            // the first path and every path is applied against it.
            if (targetPaths.Count == 0)
            {
                wkInfo = GetCurrentWorkspace(true);
                targetPaths.Add(wkInfo.ClientPath);
            }
            else
            {
                wkInfo = GetWorkspaceFromPath(targetPaths[0]);
            }

            ReadMachineReadableOptions(cla);
            ApplyLocalChangesOptions applyOptions = ParseOptions(cla);

            ApplyLocalChangesCmdImpl apply = new ApplyLocalChangesCmdImpl(wkInfo, notifier);
            ApplyLocalChangesResult applyResult = apply.ApplyLocalChanges(
                targetPaths, applyOptions);

            ApplyChangesPrinter printer = new ApplyChangesPrinter(wkInfo, notifier);

            // Dependencies stop the command at this point: they are listed for the
            // ApplyLocalChanges operation, exit code 1 signals them, and AppliedChanges is not
            // printed.
            if (applyResult.Dependencies != null && applyResult.Dependencies.Count > 0)
            {
                printer.PrintDependencies(
                    applyResult.Dependencies, applyOptions.Operation);
                return 1;
            }

            printer.PrintChanges(applyResult.AppliedChanges);
            return 0;
        }

        static ApplyLocalChangesOptions ParseOptions(CommandLineArguments cla)
        {
            ApplyLocalChangesOptions result = GetApplyLocalChangesOptions(cla);

            // An empty selection falls back to DEFAULT_TYPES_TO_APPLY, so running without -a
            // behaves like running with it.
            if (ChangeTypesOperator.IsEmpty(result.TypesToApply))
                result.TypesToApply = DEFAULT_TYPES_TO_APPLY;

            result.Operation = DependenciesOperation.ApplyLocalChanges;
            return result;
        }

        /// <summary>
        /// Combines the apply-local and machine-readable option sets; any option outside both makes
        /// Execute exit with 1.
        /// </summary>
        static List<string> GetOptions()
        {
            List<string> options = new List<string>();
            KnownCommandOptions.ApplyLocalChanges.Add(options);
            KnownCommandOptions.MachineReadable.Add(options);
            return options;
        }
    }
}
