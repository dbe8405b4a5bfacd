/*
 * Switches a workspace to a branch, label, changeset or shelve and updates the workspace. Execute
 * resolves the workspace and repository and reads the target from --label, --changeset or a
 * positional name. SolveSelectorTarget turns that target into a selector entry, and
 * SwitchToBranchCmdImpl renders the entry as selector text. The text goes through the
 * pending-changes check and then the update, which runs on a CmThreadWaiter with an in-place
 * progress line when progress is shown. Only an update without errors lets the after-switch step
 * run. Each spec lookup may swap in another repository through its ref parameter, and mbIsSilent
 * mutes messages once silent update flags are seen.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Selectors;
using Codice.Client.BaseCommands;
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.LogWrapper;


namespace Codice.Client.Cm.Commands
{
    internal class SwitchToBranchCmd : BaseConsoleCmd
    {
        /// <summary>
        /// The description, usage and help texts come from localized resources keyed by this
        /// command's name.
        /// </summary>
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_SWITCH_TO_BRANCH");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_SWITCH_TO_BRANCH");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_SWITCH_TO_BRANCH");
        }

        /// <summary>
        /// mbIsSilent is set partway through Execute, so messages sent before that point are still
        /// printed.
        /// </summary>
        public override void NotifyMessage(string msg, bool isMachineReadable)
        {
            if (mbIsSilent)
                return;

            base.NotifyMessage(msg, isMachineReadable);
        }

        /// <summary>
        /// Returns 0 on success or when the pending-changes check declines the switch. Returns 1 on
        /// invalid options or an update with errors. A target that cannot be found throws a
        /// CmException out of this method.
        /// </summary>
        public override int Execute(CommandLineArguments cla)
        {   ICmdNotifier notifier = this;

            string error;
            if (!CheckCommandOptions.Check(
                    cla,
                    GetOptions(),
                    out error))
            {
                notifier.NotifyError(error);
                return 1;
            }

            SetMachineReadableSeparators(
                UpdateWorkspaceCmd.START_SEPARATOR,
                UpdateWorkspaceCmd.FIELD_SEPARATOR,
                UpdateWorkspaceCmd.END_SEPARATOR);
            ReadMachineReadableOptions(cla);

            string wkPath = GetWorkspacePath(cla);

            WorkspaceInfo wkInfo = GetWorkspaceInfo.FromPath(wkPath);

            // This runs before GetRepInfo, which reads the repository from this workspace when no
            // --repository option is given.
            UpgradeWorkspaceMetadataAfterOrgUnification.UpgradeIfNeeded(wkInfo);

            // repInfo can be null. Later lookups then depend on the repository named in each spec,
            // through GetRepInfoFromSpec.
            RepositoryInfo repInfo = GetRepInfo(cla, wkInfo);

            SwitchOptions switchOptions = BuildSwitchOptionsFromArguments(cla);
            // For example, giving both --label and --changeset, or giving no label, changeset or
            // name at all, prints the usage text and returns 1.
            if (!switchOptions.AreValidOptions())
            {
                notifier.NotifyError(GetUsage(cla));
                return 1;
            }

            XmlOutputConfig xmlConfig = GetXmlOutputConfig(cla);

            UpdateFlags updateFlags = UpdateFlagsReader.GetUpdateFlagsFromArguments(cla);

            updateFlags = updateFlags |
                          UpdateFlags.CleanWorkspaceMetadata;

            // Silent mode also disables questions: every questioner below receives
            // bSkipInteractive || mbIsSilent.
            mbIsSilent = CheckUpdateFlags.IsSilent(updateFlags);

            bool bSkipInteractive = KnownCommandOptions.SkipInterative.IsIgnoreQuestionsSet(cla);

            CliContinueWithPendingQuestioner continueWithPendingQuestioner = new CliContinueWithPendingQuestioner(
                GetConsolePrinter(), GetConsoleReader(), bSkipInteractive || mbIsSilent);

            CliShelvePendingChangesQuestioner shelvePendingChangesQuestioner = new CliShelvePendingChangesQuestioner(
                GetConsolePrinter(), GetConsoleReader(), bSkipInteractive || mbIsSilent);

            CliShelveBeforeSwitchOperations shelveBeforeSwitchOperations =
                new CliShelveBeforeSwitchOperations(null, notifier);

            // Whether --xml was given is passed to the before-switch check.
            PendingChangesBeforeSwitch pendingChangesBeforeSwitch = new PendingChangesBeforeSwitch(
                continueWithPendingQuestioner,
                shelvePendingChangesQuestioner,
                shelveBeforeSwitchOperations,
                cla.ContainsOption("--xml"),
                null, notifier);

            CliCalculateApplyShelveAfterSwitchOperations calculateApplyShelveAfterSwitchOperations =
                new CliCalculateApplyShelveAfterSwitchOperations(null, notifier, GetConsoleReader());

            CliApplyShelveWithConflictsQuestioner applyShelveWithConflictsQuestioner =
                new CliApplyShelveWithConflictsQuestioner(
                    GetConsolePrinter(), GetConsoleReader(), bSkipInteractive || mbIsSilent);

            PendingChangesAfterSwitch pendingChangesAfterSwitch = new PendingChangesAfterSwitch(
                calculateApplyShelveAfterSwitchOperations, applyShelveWithConflictsQuestioner, notifier);

            // SolveSelectorTarget throws CmException when nothing matches. That exception is not
            // caught in Execute.
            SwitchToSelectorEntry selectorEntry = SolveSelectorTarget(repInfo, switchOptions, UnityOrgResolver);

            string selector = SwitchToBranchCmdImpl.BuildNewSelector(wkInfo, selectorEntry);

            // ShouldProgressBeShown gives silent and machine-readable runs priority over
            // --forcedetailedprogress.
            if (!ShouldProgressBeShown(cla, IsOutputRedirected, updateFlags))
            {
                return ExecuteWithoutProgress(
                    notifier,
                    wkInfo,
                    xmlConfig,
                    selector,
                    updateFlags,
                    SetSelectorFlags.None,
                    pendingChangesBeforeSwitch,
                    pendingChangesAfterSwitch) ? 0 : 1;
            }

            return ExecuteWithProgress(
                notifier,
                wkInfo,
                xmlConfig,
                selector,
                updateFlags,
                SetSelectorFlags.None,
                pendingChangesBeforeSwitch,
                pendingChangesAfterSwitch) ? 0 : 1;
        }

        /// <summary>
        /// Unlike SetSelectorCmd, this path reports an update with errors through
        /// NotifyUpdate.Result before returning false.
        /// </summary>
        static bool ExecuteWithProgress(
            ICmdNotifier notifier,
            WorkspaceInfo wkInfo,
            XmlOutputConfig xmlConfig,
            string selector,
            UpdateFlags updateFlags,
            SetSelectorFlags setSelectorFlags,
            PendingChangesBeforeSwitch pendingChangesBeforeSwitch,
            PendingChangesAfterSwitch pendingChangesAfterSwitch)
        {
            WorkspaceSelector wkSelector =
                CmConnection.Get().GetSelectorHandler().GetSelectorFromText(selector, true);

            PendingChangesBeforeSwitchResult beforeSwitchResult =
                pendingChangesBeforeSwitch.AllowSwitch(
                    wkInfo, wkSelector, updateFlags, setSelectorFlags);

            // A declined switch returns true, so the command exits with 0 without updating.
            if (!beforeSwitchResult.IsOperationAllowed)
                return true;

            IUpdateResult updResult = SwitchWithProgress(
                notifier, wkInfo, selector, xmlConfig, updateFlags, setSelectorFlags);

            if (updResult.HasErrors())
            {
                NotifyUpdate.Result(notifier, updResult);
                return false;
            }

            // This runs only after an update without errors and receives the outcome of the
            // before-switch check.
            pendingChangesAfterSwitch.Apply(wkInfo, beforeSwitchResult);

            return true;
        }

        static bool ExecuteWithoutProgress(
            ICmdNotifier notifier,
            WorkspaceInfo wkInfo,
            XmlOutputConfig xmlConfig,
            string selector,
            UpdateFlags updateFlags,
            SetSelectorFlags setSelectorFlags,
            PendingChangesBeforeSwitch pendingChangesBeforeSwitch,
            PendingChangesAfterSwitch pendingChangesAfterSwitch)
        {
            WorkspaceSelector wkSelector =
                CmConnection.Get().GetSelectorHandler().GetSelectorFromText(selector, true);

            PendingChangesBeforeSwitchResult beforeSwitchResult =
                pendingChangesBeforeSwitch.AllowSwitch(
                    wkInfo, wkSelector, updateFlags, setSelectorFlags);

            if (!beforeSwitchResult.IsOperationAllowed)
                return true;

            // No UpdateNotifier is passed, so no progress counters are collected on this path.
            IUpdateResult updResult = Switch(
                wkInfo, selector, xmlConfig, updateFlags, setSelectorFlags, null, notifier);

            if (updResult.HasErrors())
            {
                NotifyUpdate.Result(notifier, updResult);
                return false;
            }

            pendingChangesAfterSwitch.Apply(wkInfo, beforeSwitchResult);

            return true;
        }

        /// <summary>
        /// The same UpdateNotifier instance is given to the update and to UpdateProgressBuilder, so
        /// the progress text reflects the running update. The final delegate rethrows any exception
        /// caught by the waiter, and empty progress text never overwrites the line.
        /// </summary>
        static IUpdateResult SwitchWithProgress(
            ICmdNotifier notifier,
            WorkspaceInfo wkInfo,
            string selector,
            XmlOutputConfig xmlConfig,
            UpdateFlags updateFlags,
            SetSelectorFlags setSelectorFlags)
        {
            IUpdateResult result = null;

            UpdateNotifier updNotifier = new UpdateNotifier();

            CmThreadWaiter waiter = new CmThreadWaiter();

            waiter.Execute(
                delegate
                {
                    result = Switch(
                        wkInfo, selector, xmlConfig, updateFlags, setSelectorFlags, updNotifier, notifier);
                },
                delegate
                {
                    string progress = UpdateProgressBuilder.GetProgress(wkInfo.ClientPath, updNotifier);

                    notifier.NotifyMessageWrite("\r" + progress);
                    notifier.NotifyMessage("\r");

                    if (waiter.Exception != null)
                        throw waiter.Exception;
                },
                delegate
                {
                    string progress = UpdateProgressBuilder.GetProgress(wkInfo.ClientPath, updNotifier);

                    if (string.IsNullOrEmpty(progress))
                        return;

                    notifier.NotifyMessageWrite("\r" + progress);
                });

            return result;
        }

        /// <summary>
        /// Parses the branch name into a spec, throwing INCORRECT_BR_CLIENT_SPEC if it does not
        /// parse. It then lets a repository named in the spec replace repInfo and resolves the
        /// branch against that repository.
        /// </summary>
        internal static BranchInfo GetBranchInfo(
            string branch, ref RepositoryInfo repInfo, IUnityOrgResolver unityOrgResolver)
        {
            // Get spec
            BranchSpec branchSpec = GetBranchSpec(branch, unityOrgResolver);

            repInfo = GetRepInfoFromSpec(branchSpec.repSpec, repInfo);

            // Get info from spec
            SpecResolver specResolver = new SpecResolver(repInfo);
            BranchInfo branchInfo = (BranchInfo)specResolver.GetObjectInfoFromSpec(branchSpec);

            return branchInfo;
        }

        /// <summary>
        /// Label and changeset come from options, and the object name is the next positional
        /// argument.
        /// </summary>
        private static SwitchOptions BuildSwitchOptionsFromArguments(CommandLineArguments cla)
        {
            SwitchOptions switchOptions = new SwitchOptions();

            switchOptions.Label = cla["--label"];
            switchOptions.Changeset = cla["--changeset"];
            switchOptions.ObjectName = cla.ReadArgument();

            return switchOptions;
        }

        private static bool ShouldProgressBeShown(
            CommandLineArguments cla,
            bool bIsOutputRedirected,           
            UpdateFlags updateFlags)
        {
            // For example, --machinereadable together with --forcedetailedprogress still gives
            // false, because this check comes first.
            if (CheckUpdateFlags.IsSilent(updateFlags) || cla["--machinereadable"] != null)
                return false;

            if (cla["--forcedetailedprogress"] != null)
                return true;

            return !bIsOutputRedirected;
        }

        /// <summary>
        /// Precedence is --label, then --changeset, then the positional name tried in turn as a
        /// branch, a label, a shelve and a changeset. So a name that matches both a branch and a
        /// label selects the branch. targetRepInfo starts as repInfo, and each lookup may replace
        /// it.
        /// </summary>
        private static SwitchToSelectorEntry SolveSelectorTarget(
            RepositoryInfo repInfo, SwitchOptions switchOptions, IUnityOrgResolver unityOrgResolver)
        {
            RepositoryInfo targetRepInfo = repInfo;

            // When --label or --changeset is given, the positional name is never consulted.
            if (switchOptions.IsLabelSpecified())
            {
                MarkerInfo markerInfo = SafeGetMarkerInfo(
                    switchOptions.Label, ref targetRepInfo, unityOrgResolver);

                if (markerInfo == null)
                    throw new CmException("DOES_NOT_EXIST", switchOptions.Label);

                return new SwitchToLabelSelectorEntry(targetRepInfo, markerInfo.Name);
            }

            if (switchOptions.IsChangesetSpecified())
            {
                ChangesetInfo csInfo = SafeGetChangesetInfo(
                    switchOptions.Changeset, ref targetRepInfo, unityOrgResolver);

                if (csInfo == null)
                    throw new CmException("DOES_NOT_EXIST", switchOptions.Changeset);

                // A changeset entry needs the name of the changeset's branch, so that branch is
                // fetched by id from the target repository.
                BranchInfo csBrInfo = GetBranchInfo(targetRepInfo, csInfo.BranchId);

                if (csBrInfo == null)
                    throw new CmException("DOES_NOT_EXIST", switchOptions.Changeset);

                return new SwitchToChangesetSelectorEntry(
                    targetRepInfo, csBrInfo.Name, csInfo.ChangesetId.ToString());
            }

            // This call is not wrapped like the label and changeset lookups: any name parses as a
            // branch spec and a missing branch gives null, so only a repository or server failure
            // throws here, and it is reported as it is.
            BranchInfo brInfo = GetBranchInfo(
                switchOptions.ObjectName, ref targetRepInfo, unityOrgResolver);

            if (brInfo != null)
            {
                return new SwitchToBranchSelectorEntry(targetRepInfo, brInfo.Name);                
            }

            MarkerInfo mrkInfo = SafeGetMarkerInfo(
                switchOptions.ObjectName, ref targetRepInfo, unityOrgResolver);

            if (mrkInfo != null)
            {
                return new SwitchToLabelSelectorEntry(targetRepInfo, mrkInfo.Name);
            }

            ChangesetInfo shelve = GetShelveInfo(
                switchOptions.ObjectName, ref targetRepInfo, unityOrgResolver);

            if (shelve != null)
            {
                // The entry receives the negation of ChangesetId as text; for example, an id of -7
                // becomes "7".
                return new SwitchToShelveSelectorEntry(targetRepInfo, (-shelve.ChangesetId).ToString());
            }

            ChangesetInfo cs = SafeGetChangesetInfo(
              switchOptions.ObjectName, ref targetRepInfo, unityOrgResolver);

            if (cs == null)
            {
                throw new CmException("DOES_NOT_EXIST", switchOptions.ObjectName);
            }

            // This uses targetRepInfo, like the --changeset branch above, so a changeset from
            // another repository is looked up against its own repository.
            BranchInfo csBranch = GetBranchInfo(targetRepInfo, cs.BranchId);

            if (csBranch == null)
            {
                throw new CmException("DOES_NOT_EXIST", switchOptions.ObjectName);
            }

            return new SwitchToChangesetSelectorEntry(targetRepInfo, csBranch.Name, cs.ChangesetId.ToString());
        }

        /// <summary>
        /// Builds a new SwitchToBranchCmdImpl for each call. updateNotifier is null when no
        /// progress is shown.
        /// </summary>
        private static IUpdateResult Switch(
            WorkspaceInfo wkInfo,
            string selector,
            XmlOutputConfig xmlConfig,
            UpdateFlags updateFlags,
            SetSelectorFlags setSelectorFlags,
            UpdateNotifier updateNotifier,
            ICmdNotifier notifier)
        {
            SwitchToBranchCmdImpl cmdImpl = BuildSwitchToBranchImpl(
                wkInfo,
                xmlConfig,
                updateFlags,
                setSelectorFlags,
                updateNotifier,
                notifier);

            return cmdImpl.SetSelectorAndUpdate(selector);
        }

        /// <summary>
        /// Looks the branch up by id through the branch handler of the repository's server.
        /// </summary>
        private static BranchInfo GetBranchInfo(RepositoryInfo repInfo, long brId)
        {
            return CmConnection.Get().GetBranchHandler(repInfo.Server).GetBranchInfo(repInfo.Id, brId);
        }

        private static SwitchToBranchCmdImpl BuildSwitchToBranchImpl(
            WorkspaceInfo wkInfo,
            XmlOutputConfig xmlConfig,
            UpdateFlags updateFlags,
            SetSelectorFlags setSelectorFlags,
            UpdateNotifier updNotifier,
            ICmdNotifier notifier)
        {
            return new SwitchToBranchCmdImpl(
                wkInfo,
                null,
                xmlConfig,
                updateFlags,
                setSelectorFlags,
                null,
                notifier,
                updNotifier,
                null);
        }

        /// <summary>
        /// Unlike the other spec builders, this one passes true. A name that does not parse as a
        /// shelve spec gives null, so the search moves on to changesets. Errors from resolving a
        /// parsed spec are not caught here.
        /// </summary>
        static ChangesetInfo GetShelveInfo(
            string objSpecStr, ref RepositoryInfo repInfo, IUnityOrgResolver unityOrgResolver)
        {
            ShelveSpec shelveSpec = new SpecGenerator().GenShelveSpec(true, objSpecStr, unityOrgResolver);

            if (shelveSpec == null)
                return null;

            SpecResolver specResolver = new SpecResolver(repInfo);

            return specResolver.ResolveShelveSpec(shelveSpec);
        }

        /// <summary>
        /// Any exception becomes a logged warning and a null result, so an unparseable label spec
        /// and a missing label look the same to the caller.
        /// </summary>
        static MarkerInfo SafeGetMarkerInfo(
            string label,
            ref RepositoryInfo repInfo,
            IUnityOrgResolver unityOrgResolver)
        {
            try
            {
                return GetMarkerInfo(label, ref repInfo, unityOrgResolver);
            }
            catch
            {
                mLog.WarnFormat("Label not found: {0}.", label);
                return null;
            }
        }

        /// <summary>
        /// The repository is taken from the spec before resolving, and the cast expects the
        /// resolver to return a MarkerInfo for a marker spec.
        /// </summary>
        static MarkerInfo GetMarkerInfo(
            string label,
            ref RepositoryInfo repInfo,
            IUnityOrgResolver unityOrgResolver)
        {
            // Get spec
            MarkerSpec markerSpec = GetMarkerSpec(label, unityOrgResolver);

            // Get rep info from spec
            repInfo = GetRepInfoFromSpec(markerSpec.repSpec, repInfo);

            // Get info from spec
            SpecResolver specResolver = new SpecResolver(repInfo);
            MarkerInfo markerInfo =
                (MarkerInfo)specResolver.GetObjectInfoFromSpec(markerSpec);

            return markerInfo;
        }

        /// <summary>
        /// An unparseable label throws INCORRECT_LB_CLIENT_SPEC, which SafeGetMarkerInfo turns into
        /// null.
        /// </summary>
        static MarkerSpec GetMarkerSpec(string label, IUnityOrgResolver unityOrgResolver)
        {
            MarkerSpec markerSpec = new SpecGenerator().GenMarkerSpec(
                false, label, unityOrgResolver);

            if (markerSpec == null)
            {
                throw new CmException("INCORRECT_LB_CLIENT_SPEC", label);
            }

            return markerSpec;
        }

        /// <summary>
        /// Like SafeGetMarkerInfo, this catches every exception, logs a warning and returns null.
        /// </summary>
        static ChangesetInfo SafeGetChangesetInfo(
            string changeset,
            ref RepositoryInfo repInfo,
            IUnityOrgResolver unityOrgResolver)
        {
            try
            {
                return GetChangesetInfo(changeset, ref repInfo, unityOrgResolver);
            }
            catch
            {
                mLog.WarnFormat("Changeset not found: {0}.", changeset);
                return null;
            }
        }

        /// <summary>
        /// Follows the same steps as GetMarkerInfo: build the spec, possibly switch the repository,
        /// then resolve and cast to ChangesetInfo.
        /// </summary>
        static ChangesetInfo GetChangesetInfo(
            string changeset,
            ref RepositoryInfo repInfo,
            IUnityOrgResolver unityOrgResolver)
        {
            // Get spec
            ChangesetSpec changesetSpec = GetChangesetSpec(changeset, unityOrgResolver);

            // Get rep info from spec
            repInfo = GetRepInfoFromSpec(changesetSpec.repSpec, repInfo);

            // Get info from spec
            SpecResolver specResolver = new SpecResolver(repInfo);
            ChangesetInfo changesetInfo =
                (ChangesetInfo)specResolver.GetObjectInfoFromSpec(changesetSpec);

            return changesetInfo;
        }

        /// <summary>
        /// An unparseable changeset throws INCORRECT_CS_CLIENT_SPEC, which SafeGetChangesetInfo
        /// turns into null.
        /// </summary>
        static ChangesetSpec GetChangesetSpec(string changeset, IUnityOrgResolver unityOrgResolver)
        {
            ChangesetSpec changesetSpec = new SpecGenerator().GenChangesetSpec(
                false, changeset, unityOrgResolver);

            if (changesetSpec == null)
            {
                throw new CmException("INCORRECT_CS_CLIENT_SPEC", changeset);
            }

            return changesetSpec;
        }

        /// <summary>
        /// An unparseable branch throws INCORRECT_BR_CLIENT_SPEC to GetBranchInfo's caller.
        /// </summary>
        static BranchSpec GetBranchSpec(string branchSpec, IUnityOrgResolver unityOrgResolver)
        {
            BranchSpec branchSpecParsed = new SpecGenerator().GenBranchSpec(
                false, branchSpec, unityOrgResolver);

            if (branchSpecParsed == null)
            {
                throw new CmException("INCORRECT_BR_CLIENT_SPEC", branchSpec);
            }

            return branchSpecParsed;
        }

        /// <summary>
        /// --repository is checked first, then -repository. Without either, the repository comes
        /// from the workspace path and may be null if TryFromPath finds none. A failure to resolve
        /// a named repository is logged and returns null, and the command goes on.
        /// </summary>
        RepositoryInfo GetRepInfo(
            CommandLineArguments cla,
            WorkspaceInfo wkInfo)
        {
            string firstOption = cla["--repository"];

            if (firstOption == null)
                firstOption = cla["-repository"];

            if (firstOption == null)
            {
                RepositoryInfo repInfo;
                GetRepositoryInfo.TryFromPath(
                    wkInfo, wkInfo.ClientPath, out repInfo);
                return repInfo;
            }

            try
            {
                return BuildBaseCommands().GetRepositoryInfo(
                    firstOption, UnityOrgResolver);
            }
            catch (System.Exception ex)
            {
                mLog.ErrorFormat("{0} - will continue - {1}", ex.Message, ex.StackTrace);
                return null;
            }
        }

        /// <summary>
        /// A spec without a repository keeps the default. A spec naming another repository, or any
        /// spec when the default is null, is resolved afresh. A spec that matches the default
        /// reuses it without a new lookup.
        /// </summary>
        static RepositoryInfo GetRepInfoFromSpec(
            RepositorySpec repSpec, RepositoryInfo defaultRepInfo)
        {
            if (repSpec == null)
                return defaultRepInfo;

            if (defaultRepInfo == null ||
                !repSpec.EqualsToRepInfo(defaultRepInfo))
            {
                return RepositorySpecResolverProvider.Get().GetRepInfo(repSpec);
            }

            return defaultRepInfo;
        }

        static List<string> GetOptions()
        {
	        // Both the double-dash and single-dash repository and workspace forms are accepted;
	        // GetRepInfo reads both repository forms.
	        List<string> specificOptions = new List<string> {
                "--label",
                "--changeset",
                "--repository",
                "-repository",
                "--workspace",
                "-wk",
                "--forcedetailedprogress",
                "--xml",
                "--encoding"
            };

            KnownCommandOptions.Update.Add(specificOptions);
            KnownCommandOptions.MachineReadable.Add(specificOptions);
            KnownCommandOptions.SkipInterative.Add(specificOptions);

            return specificOptions;
        }

        /// <summary>
        /// Set by Execute from the update flags and read by NotifyMessage to suppress output.
        /// </summary>
        bool mbIsSilent;

        static readonly ILog mLog = LogManager.GetLogger("SwitchToBranch");
    }

    /// <summary>
    /// Holds the three ways of naming a switch target, as read from the command line.
    /// </summary>
    internal class SwitchOptions
    {
        internal string ObjectName;
        internal string Label;
        internal string Changeset;

        /// <summary>
        /// A label and a changeset together are rejected, and so is naming nothing at all. A
        /// positional name alongside --label or --changeset passes, although SolveSelectorTarget
        /// then ignores the name.
        /// </summary>
        internal bool AreValidOptions()
        {
            if (IsLabelSpecified() && IsChangesetSpecified())
                return false;

            if (!IsObjectSpecified() && !IsLabelSpecified() && !IsChangesetSpecified())
                return false;

            return true;
        }

        internal bool IsLabelSpecified()
        {
            return IsSpecified(Label);
        }

        internal bool IsChangesetSpecified()
        {
            return IsSpecified(Changeset);
        }

        internal bool IsObjectSpecified()
        {
            return IsSpecified(ObjectName);
        }

        /// <summary>
        /// An empty string counts as not specified, the same as null.
        /// </summary>
        static bool IsSpecified(string name)
        {
            return !string.IsNullOrEmpty(name);
        }
    }
}
