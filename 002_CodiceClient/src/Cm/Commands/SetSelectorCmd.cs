/*
 * Replaces a workspace's selector and updates the workspace to match it. Execute checks the
 * options and takes the selector text from --file or, when that option is absent, from an
 * interactive editor. The workspace comes from the one positional argument or, failing that, the
 * current directory. Execute then builds the questioners and operations that handle pending
 * changes before and after the switch. Both execution paths parse the selector, ask
 * PendingChangesBeforeSwitch whether to go on, run SetSelectorCmdImpl.SetSelectorAndUpdate, and
 * call PendingChangesAfterSwitch only when the update reports no errors. The progress path runs
 * the update on a CmThreadWaiter and redraws one console line in place.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Selectors;
using Codice.Client.BaseCommands;
using Codice.Client.Commands;
using Codice.Client.Common;


namespace Codice.Client.Cm.Commands
{
    internal class SetSelectorCmd : BaseConsoleCmd
    {
        /// <summary>
        /// The description, usage and help texts all come from localized resources keyed by this
        /// command's name.
        /// </summary>
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_SETSELECTOR");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_SETSELECTOR");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_SETSELECTOR");
        }

        /// <summary>
        /// Returns 0 on success and 1 on an option error, an unresolved workspace, an empty
        /// selector or an update with errors. A switch declined by the pending-changes check also
        /// returns 0.
        /// </summary>
        public override int Execute(CommandLineArguments cla)
        {   ICmdNotifier notifier = this;

            string error;
            // Any option outside the GetOptions list stops the command here, before a workspace is
            // looked up.
            if (!CheckCommandOptions.Check(
                    cla,
                    GetOptions(),
                    out error))
            {
                notifier.NotifyError(error);
                return 1;
            }

            // Machine-readable output uses the same separators as the update command.
            SetMachineReadableSeparators(
                UpdateWorkspaceCmd.START_SEPARATOR,
                UpdateWorkspaceCmd.FIELD_SEPARATOR,
                UpdateWorkspaceCmd.END_SEPARATOR);
            ReadMachineReadableOptions(cla);

            string selectorFile = null;

            string wkPath = CurrentDirectory.Get();
            // When ArgumentReadCount reports one argument read, that argument replaces the current
            // directory as the workspace path.
            string firstArg = cla.ReadArgument();

            // Without --file, selectorFile stays null and the editor is opened later, once the
            // workspace is known.
            if (cla["--file"] != null)
                selectorFile = SelectorBuilder.GetSelectorFromFile(cla["--file"]);

            if (cla.ArgumentReadCount() == 1)
                wkPath = firstArg;

            UpdateFlags updateFlags = UpdateFlagsReader.GetUpdateFlagsFromArguments(cla);

            // CleanWorkspaceMetadata is always added to whatever update flags were parsed from the
            // arguments.
            updateFlags = updateFlags |
                      UpdateFlags.CleanWorkspaceMetadata;

            IWorkspaceHandler wkHandler = CmConnection.Get().GetWorkspaceHandler();

            WorkspaceInfo wkInfo = GetWorkspaceFromArgument(
                wkHandler, wkPath);

            // A null workspace ends the command with 1 and no further message from this method.
            if (wkInfo == null)
                return 1;

            // The editor receives wkInfo, so this step has to come after the workspace has been
            // resolved.
            if (selectorFile == null)
            {
                SelectorEditor editor = new SelectorEditor(this);
                selectorFile = editor.EditSelector(wkInfo);
            }

            // An empty or null selector, whether it came from the file or from the editor, cancels
            // the command with a message and exit code 1.
            if (string.IsNullOrEmpty(selectorFile))
            {
                notifier.NotifyMessage(
                    BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.SelectorIsEmptyCancelingSetSelector));
                return 1;
            }

            // The same bSkipInteractive value is passed to every console questioner built below.
            bool bSkipInteractive = KnownCommandOptions.SkipInterative.IsIgnoreQuestionsSet(cla);

            CliContinueWithPendingQuestioner continueWithPendingQuestioner = new CliContinueWithPendingQuestioner(
                GetConsolePrinter(), GetConsoleReader(), bSkipInteractive);

            CliShelvePendingChangesQuestioner shelvePendingChangesQuestioner = new CliShelvePendingChangesQuestioner(
                GetConsolePrinter(), GetConsoleReader(), bSkipInteractive);

            CliShelveBeforeSwitchOperations shelveBeforeSwitchOperations = new CliShelveBeforeSwitchOperations(null, notifier);

            // The false argument sits where SwitchToBranchCmd passes whether --xml was given.
            PendingChangesBeforeSwitch pendingChangesBeforeSwitch = new PendingChangesBeforeSwitch(
                continueWithPendingQuestioner, shelvePendingChangesQuestioner, shelveBeforeSwitchOperations, false, null, notifier);

            CliCalculateApplyShelveAfterSwitchOperations calculateApplyShelveAfterSwitchOperations = new CliCalculateApplyShelveAfterSwitchOperations(null, notifier, GetConsoleReader());

            CliApplyShelveWithConflictsQuestioner applyShelveWithConflictsQuestioner = new CliApplyShelveWithConflictsQuestioner(
                GetConsolePrinter(), GetConsoleReader(), bSkipInteractive);

            PendingChangesAfterSwitch pendingChangesAfterSwitch = new PendingChangesAfterSwitch(
                calculateApplyShelveAfterSwitchOperations, applyShelveWithConflictsQuestioner, notifier);

            // Live progress is drawn when --forcedetailedprogress is present or when output is not
            // redirected. Otherwise the update runs with no progress line.
            if (cla["--forcedetailedprogress"] != null || !IsOutputRedirected)
            {
                return ExecuteWithDynamicProgress(
                    new SetSelectorCmdImpl(notifier, null),
                    notifier,
                    wkInfo,
                    selectorFile,
                    updateFlags,
                    SetSelectorFlags.None,
                    pendingChangesBeforeSwitch,
                    pendingChangesAfterSwitch) ? 0 : 1;
            }

            return Execute(
                new SetSelectorCmdImpl(notifier, null),
                wkInfo,
                selectorFile,
                updateFlags,
                SetSelectorFlags.None,
                pendingChangesBeforeSwitch,
                pendingChangesAfterSwitch) ? 0 : 1;
        }

        private static bool ExecuteWithDynamicProgress(
            SetSelectorCmdImpl setSelectorCmdImpl,
            ICmdNotifier notifier,
            WorkspaceInfo wkInfo,
            string selector,
            UpdateFlags updateFlags,
            SetSelectorFlags setSelectorFlags,
            PendingChangesBeforeSwitch pendingChangesBeforeSwitch,
            PendingChangesAfterSwitch pendingChangesAfterSwitch)
        {
            // The parsed selector is used only by the before-switch check. The update itself
            // receives the raw selector text.
            WorkspaceSelector newSelector =
                CmConnection.Get().GetSelectorHandler().GetSelectorFromText(selector, true);

            PendingChangesBeforeSwitchResult beforeSwitchResult =
                pendingChangesBeforeSwitch.AllowSwitch(
                    wkInfo,
                    newSelector,
                    updateFlags,
                    setSelectorFlags);

            // A declined switch returns true, so Execute exits with 0 even though nothing was
            // updated.
            if (!beforeSwitchResult.IsOperationAllowed)
                return true;

            IUpdateResult result = SetSelectorAndUpdateWithProgress(
                setSelectorCmdImpl,
                notifier,
                wkInfo,
                selector,
                updateFlags,
                setSelectorFlags);

            // When the update has errors, the after-switch step is skipped, so beforeSwitchResult
            // is never applied.
            if (result.HasErrors())
                return false;

            pendingChangesAfterSwitch.Apply(wkInfo, beforeSwitchResult);

            return true;
        }

        /// <summary>
        /// Follows the same sequence as ExecuteWithDynamicProgress but calls SetSelectorAndUpdate
        /// directly, with no progress output.
        /// </summary>
        private static bool Execute(
            SetSelectorCmdImpl cmdImpl,
            WorkspaceInfo wkInfo,
            string selector,
            UpdateFlags updateFlags,
            SetSelectorFlags setSelectorFlags,
            PendingChangesBeforeSwitch pendingChangesBeforeSwitch,
            PendingChangesAfterSwitch pendingChangesAfterSwitch)
        {
            WorkspaceSelector newSelector =
                CmConnection.Get().GetSelectorHandler().GetSelectorFromText(selector, true);

            PendingChangesBeforeSwitchResult beforeSwitchResult =
                pendingChangesBeforeSwitch.AllowSwitch(
                    wkInfo,
                    newSelector,
                    updateFlags,
                    setSelectorFlags);

            if (!beforeSwitchResult.IsOperationAllowed)
                return true;

            IUpdateResult result = SetSelectorAndUpdate(
                cmdImpl,
                wkInfo,
                selector,
                updateFlags,
                setSelectorFlags);

            if (result.HasErrors())
                return false;

            pendingChangesAfterSwitch.Apply(wkInfo, beforeSwitchResult);

            return true;
        }

        /// <summary>
        /// The first delegate does the work and stores result in the captured local. The second
        /// writes the last progress line, ends it and rethrows any exception the waiter caught. The
        /// third redraws the progress line while the work is running.
        /// </summary>
        static IUpdateResult SetSelectorAndUpdateWithProgress(
            SetSelectorCmdImpl cmdImpl,
            ICmdNotifier notifier,
            WorkspaceInfo wkInfo,
            string selector,
            UpdateFlags updateFlags,
            SetSelectorFlags setSelectorFlags)
        {
            IUpdateResult result = null;

            UpdateNotifier updNotifier = new UpdateNotifier();

            CmThreadWaiter waiter = new CmThreadWaiter();

            waiter.Execute(
                delegate
                {
                    result = SetSelectorAndUpdate(
                        cmdImpl, wkInfo, selector, updateFlags, setSelectorFlags);
                },
                delegate
                {
                    string progress = UpdateProgressBuilder.GetProgress(wkInfo.ClientPath, updNotifier);

                    // The leading "\r" moves the cursor to the start of the line, so each progress
                    // text overwrites the previous one. The following NotifyMessage ends that
                    // line.
                    notifier.NotifyMessageWrite("\r" + progress);
                    notifier.NotifyMessage("\r");

                    // Rethrowing here makes a failure in the work delegate reach the caller
                    // instead of a null result being returned.
                    if (waiter.Exception != null)
                        throw waiter.Exception;
                },
                delegate
                {
                    string progress = UpdateProgressBuilder.GetProgress(wkInfo.ClientPath, updNotifier);

                    // Empty progress text is skipped so that the line already drawn stays on
                    // screen.
                    if (string.IsNullOrEmpty(progress))
                        return;

                    notifier.NotifyMessageWrite("\r" + progress);
                });

            return result;
        }

        static IUpdateResult SetSelectorAndUpdate(
            SetSelectorCmdImpl cmdImpl,
            WorkspaceInfo wkInfo,
            string selector,
            UpdateFlags updateFlags,
            SetSelectorFlags setSelectorFlags)
        {
            // Only the workspace, selector and flags are passed on; every other argument is null.
            return cmdImpl.SetSelectorAndUpdate(
                wkInfo,
                null,
                null,
                selector,
                updateFlags,
                setSelectorFlags,
                null,
                null);
        }

        /// <summary>
        /// The allowed options are --file plus the update, machine-readable and skip-interactive
        /// option sets.
        /// </summary>
        static List<string> GetOptions()
        {
	        List<string> baseOptions = new List<string> { "--file" };
            KnownCommandOptions.Update.Add(baseOptions);
            KnownCommandOptions.MachineReadable.Add(baseOptions);
            KnownCommandOptions.SkipInterative.Add(baseOptions);
            return baseOptions;
        }
    }
}
