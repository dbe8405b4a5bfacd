/*
 * Switches a partial workspace to a branch. It validates options and the argument count, then
 * resolves the branch in the workspace's repository. PendingChangesBeforeSwitch decides what
 * happens to pending changes, after which the selector is set and the workspace is updated or
 * configured for given paths. PendingChangesAfterPartialSwitch can then reapply what was put
 * aside. The result of the before-switch step is passed to the after-switch step, so the two must
 * wrap the selector change in that order. Silent or non-interactive runs stop after the update and
 * never reach the after-switch step.
 */
using System;
using System.Collections.Generic;

using Codice.Client.BaseCommands;
using Codice.Client.Commands;
using Codice.Client.Common;

using Codice.CM.Common;
using Codice.Client.BaseCommands.Update;

namespace Codice.Client.Cm.Commands
{
    internal class PartialSwitchCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_PARTIAL_SWITCH");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_PARTIAL_SWITCH");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_PARTIAL_SWITCH");
        }

        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier notifier = this;

            // Only these options are accepted; CheckCommandOptions rejects others and the command
            // prints usage.
            string[] options = new string[] {
                "--silent",
                "--report",
                "--configure",
                "--ignorefailed",
                "--ignorecase",
                "--noinput"};

            if (!CheckCommandOptions.Check(cla, options, out string rawError))
            {
                notifier.NotifyError(rawError);
                notifier.NotifyError(GetUsage(cla));
                return 1;
            }

            // The first positional argument, braOrChAnsi, is the branch spec resolved further
            // down.
            string braOrChAnsi = cla.ReadArgument();
            bool bSilent = cla["--silent"] != null;
            // --report has no effect when --silent is also given.
            bool bReport = cla["--report"] != null && !bSilent;
            bool bConfigure = cla["--configure"] != null;

            var configuredPaths = PartialConfigureCmd.ReadPaths(cla);

            // The count is checked after ReadPaths, so arguments it consumed are included. Without
            // --configure exactly 2 arguments must have been read, and with it at least 3; any
            // other count prints usage and returns 1.
            if ((!bConfigure && cla.ArgumentReadCount() != 2) ||
                 (bConfigure && cla.ArgumentReadCount() < 3))
            {
                notifier.NotifyError(GetUsage(cla));
                return 1;
            }

            string wkPath = GetWorkspacePath(cla);

            WorkspaceInfo wkInfo = GetWorkspaceInfo.FromPath(wkPath);
            // Workspace metadata is upgraded before the repository is looked up from it.
            UpgradeWorkspaceMetadataAfterOrgUnification.UpgradeIfNeeded(wkInfo);

            RepositoryInfo repInfo;
            // The boolean result of TryFromPath is not checked; repInfo is used as returned.
            GetRepositoryInfo.TryFromPath(wkInfo, wkInfo.ClientPath, out repInfo);

            RepositoryInfo repInfoToSwitch = repInfo;

            // GetBranchInfo takes the repository by ref and may replace it with the branch's
            // repository, which the next checks compare.
            BranchInfo branchInfo = SwitchToBranchCmd.GetBranchInfo(
                braOrChAnsi, ref repInfoToSwitch, UnityOrgResolver);

            if (branchInfo == null)
                throw new CmClientException(
                    "BRANCH_DOESNOTEXIST", braOrChAnsi);

            // A branch from a different repository or server is refused with a localized error and
            // exit code 1.
            if (!repInfo.Equals(repInfoToSwitch))
            {
                string error = BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.PartialSwitchDifferentRepServerOperationNotPermittedMessage);

                notifier.NotifyRawError(
                    error,
                    "ERROR", error);
                return 1;
            }

            bool ignoreQuestions = KnownCommandOptions.SkipInterative.IsIgnoreQuestionsSet(cla);

            // Questions are suppressed when interaction is disabled or --silent is given.
            IShelvePendingChangesQuestioner shelveQuestioner = new CliShelvePendingChangesQuestioner(
                GetConsolePrinter(),
                GetConsoleReader(),
                ignoreQuestions || bSilent);

            IShelveBeforeSwitchOperations shelveOperations = new CliShelveBeforeSwitchOperations(
                null,
                this);

            PendingChangesBeforeSwitch pendingChangesBeforeSwitch = new PendingChangesBeforeSwitch(
                null,
                shelveQuestioner,
                shelveOperations,
                false,
                null,
                this);

            PendingChangesBeforeSwitchResult pendingChangesResult = pendingChangesBeforeSwitch.AllowPartialSwitch(wkInfo);

            // When the pending-changes step disallows the switch, the command ends with 0 without
            // touching the selector.
            if (!pendingChangesResult.IsOperationAllowed)
                return 0;

            bool bRet = SetSelectorAndUpdate(
                wkInfo,
                repInfo,
                branchInfo,
                configuredPaths,
                bSilent,
                bReport,
                bConfigure,
                cla.ContainsOption("--ignorecase"),
                cla.ContainsOption("--ignorefailed"),
                notifier);

            if (!bRet)
                return 1;

            // In silent or non-interactive runs, the after-switch reapply step is skipped once the
            // update succeeds.
            if (bSilent || ignoreQuestions)
            {
                return 0;
            }

            IApplyShelveAfterPartialSwitchOperations applyShelveOperations = new CliApplyShelveAfterPartialSwitchOperations(
                this);

            PendingChangesAfterPartialSwitch pendingChangesAfterPartialSwitch =
                new PendingChangesAfterPartialSwitch(applyShelveOperations);

            bool result = pendingChangesAfterPartialSwitch.Apply(
                wkInfo,
                pendingChangesResult);

            return result ? 0 : 1;
        }

        /// <summary>
        /// Runs the selector change under a progress notifier. With --configure, the configured
        /// paths drive SetSelectorAndConfigure together with the ignore-case and ignore-failed
        /// flags; otherwise a plain update runs. It returns true only when the shared
        /// UpdateProgress collected no error messages; otherwise it prints those messages and
        /// returns false. The notifier is stopped in finally whenever it was started.
        /// </summary>
        bool SetSelectorAndUpdate(
            WorkspaceInfo wkInfo,
            RepositoryInfo repInfo,
            BranchInfo brInfo,
            List<ConfiguredPath> configuredPaths,
            bool bSilent,
            bool bReport,
            bool bConfigure,
            bool bIgnoreCase,
            bool bIgnoreFailed,
            ICmdNotifier notifier)
        {
            UpdateProgress updateProgress = new UpdateProgress();

            PartialUpdateCmd.UpdateProgressNotifier progressNotifier =
                new PartialUpdateCmd.UpdateProgressNotifier(
                    notifier, updateProgress, wkInfo.ClientPath);

            if (!bSilent)
                progressNotifier.Start();

            try
            {
                PartialSwitchCmdImpl partialSwitch = new PartialSwitchCmdImpl(this);

                if (bConfigure)
                {
                    partialSwitch.SetSelectorAndConfigure(
                        repInfo,
                        wkInfo,
                        brInfo.Name,
                        SetSelectorFlags.IncludeOverlappingPaths,
                        configuredPaths,
                        updateProgress,
                        bIgnoreCase,
                        bIgnoreFailed);
                }
                else
                {
                    partialSwitch.SetSelectorAndUpdate(
                        repInfo,
                        wkInfo,
                        brInfo.Name,
                        SetSelectorFlags.IncludeOverlappingPaths,
                        updateProgress);
                }

                // The report is printed only for a plain update and never after --configure.
                if (bReport && !bConfigure)
                    progressNotifier.PrintReport(updateProgress);

                if (updateProgress.ErrorMessages.Count == 0)
                    return true;

                progressNotifier.PrintErrors(updateProgress.ErrorMessages, notifier);
                return false;
            }
            finally
            {
                if (!bSilent)
                    progressNotifier.Stop();
            }
        }
    }
}
