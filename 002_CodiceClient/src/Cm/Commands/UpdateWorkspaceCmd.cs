/*
 * Implements the console update command. It checks options, reads at most one path argument, and
 * then either updates the one workspace holding that path or every workspace nested under a
 * directory that lies outside any workspace. For a single workspace, an update at the root with no
 * --changeset goes straight to the latest changeset of the current branch. Otherwise it checks
 * pending changes, builds an optional changeset selector, launches the update and finally hands
 * the before-switch result to PendingChangesAfterSwitch. Any update can run directly, with the
 * command as its notifier, or on a CmThreadWaiter with a separate UpdateNotifier whose progress is
 * redrawn on one console line; exit codes are 0, 1 and MERGE_NEEDED_ERROR_CODE.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.Client.BaseCommands;
using Codice.Client.BaseCommands.Config;
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.Client.Cm.Commands.Merge;
using Codice.CM.Common;
using Codice.CM.Common.Mount;
using MessageId = Codice.Client.BaseCommands.BaseCommandsLocalization.Name;
using Selectors = Codice.CM.Common.Selectors;

namespace Codice.Client.Cm.Commands
{
    class UpdateWorkspaceCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_UPDATE"); 
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_UPDATE");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_UPDATE");
        }

        /// <summary>
        /// Drops informational messages once Execute has stored a silent flag in mbIsSilent; until
        /// then the field is false and messages pass through.
        /// </summary>
        public override void NotifyMessage(string msg, bool isMachineReadable)
        {
            if (mbIsSilent)
                return;

            base.NotifyMessage(msg, isMachineReadable);
        }

        /// <summary>
        /// Returns the process exit code after these steps in order: option check, positional
        /// argument parse, machine-readable setup, flag read, then dispatch.
        /// </summary>
        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier notifier = this;

            string unexpectedArg;
            // Any option outside the GetOptions set prints the offending option and the usage,
            // then exits with 1.
            if (!CheckCommandOptions.Check(cla, GetOptions(), out unexpectedArg))
            {
                notifier.NotifyError(unexpectedArg);
                notifier.NotifyError(GetUsage(cla));
                return 1;
            }

            // The first positional argument is the path, null when omitted; a second positional
            // argument is a usage error.
            string argument = cla.ReadArgument();

            if (cla.ReadArgument() != null)
            {
                notifier.NotifyError(GetUsage(cla));
                return 1;
            }

            // Machine-readable records use '<' and '>' as delimiters and ':' between fields.
            SetMachineReadableSeparators(START_SEPARATOR, FIELD_SEPARATOR,
                END_SEPARATOR);
            ReadMachineReadableOptions(cla);

            UpdateFlags flags = UpdateFlagsReader.GetUpdateFlagsFromArguments(cla);

            // Kept in the field so NotifyMessage and every questioner created later honour silent
            // mode.
            mbIsSilent = CheckUpdateFlags.IsSilent(flags);

            // The flags choose between updating the one workspace that holds the path and updating
            // all workspaces nested under a plain directory.
            return CheckUpdateFlags.IsSingleWorkspaceUpdate(flags) ?
                UpdateSingleWorkspace(cla, flags, argument, notifier) :
                UpdateWorkspacesInPath(cla, flags, argument, notifier);
        }

        internal static readonly string START_SEPARATOR = "<";
        internal static readonly string FIELD_SEPARATOR = ":";
        internal static readonly string END_SEPARATOR = ">";

        /// <summary>
        /// Returns 0 when updated or when the pending-changes check declines, 1 on errors, and
        /// MERGE_NEEDED_ERROR_CODE when LaunchUpdate reported that incoming changes need a merge;
        /// path is replaced by the resolved absolute path, or by the workspace root when none was
        /// given.
        /// </summary>
        int UpdateSingleWorkspace(
            CommandLineArguments cla,
            UpdateFlags updateFlags,
            string path,
            ICmdNotifier notifier)
        {
            bool amUpdateLast = cla["--last"] != null;

            WorkspaceInfo wkInfo;
            SolveWorkspaceInfoAndPath(path, out wkInfo, out path);

            UpgradeWorkspaceMetadataAfterOrgUnification.UpgradeIfNeeded(wkInfo);

            bool isWkRoot = IsWkRoot(path, wkInfo);

            IBaseCommands baseCommands = BuildBaseCommands();

            bool showProgress = MustShowProgressBar(
                cla, IsOutputRedirected, updateFlags);

            IUpdateResult updateResult;

            // Example: with no argument, path becomes wkInfo.ClientPath, IsWkRoot is true, and
            // without --changeset the latest-in-branch shortcut runs; a subdirectory path falls
            // through to the pending-changes check and LaunchUpdate instead.
            if (amUpdateLast ||
                CanSwitchToLast(cla, isWkRoot))
            {
                // Without the progress bar the command itself is the notifier, so only the exit
                // code is worked out here.
                if (!showProgress)
                {
                    updateResult = UpdateToLastInCurrentBranch(
                        notifier, cla, baseCommands, wkInfo, updateFlags);

                    return updateResult.HasErrors() ? 1 : 0;
                }

                // The progress run reports to its own UpdateNotifier rather than the command, so
                // on failure the result is printed to the command notifier afterwards.
                updateResult = UpdateToLastInCurrentBranchWithDynamicProgress(
                    cla, baseCommands, wkInfo, updateFlags);

                if (!updateResult.HasErrors())
                    return 0;

                NotifyUpdate.Result(notifier, updateResult);

                return 1;
            }

            // Each questioner skips prompting when silent mode or the skip-interactive option is
            // set.
            IContinueWithPendingChangesQuestioner continueQuestioner =
                new CliContinueWithPendingQuestioner(
                    GetConsolePrinter(), GetConsoleReader(),
                    mbIsSilent |
                    KnownCommandOptions.SkipInterative.IsIgnoreQuestionsSet(cla));

            IShelvePendingChangesQuestioner shelveQuestioner =
                new CliShelvePendingChangesQuestioner(
                    GetConsolePrinter(), GetConsoleReader(),
                    mbIsSilent |
                    KnownCommandOptions.SkipInterative.IsIgnoreQuestionsSet(cla));

            IShelveBeforeSwitchOperations shelveOperations =
                new CliShelveBeforeSwitchOperations(null, notifier);

            // The path is resolved through symbolic links before selector lookup and the update
            // use it.
            path = Codice.Client.Common.Platform.GetSymLinkPath(path);

            // The boolean marks XML or machine-readable output for the pending-changes check.
            PendingChangesBeforeSwitch pendingChangesBeforeSwitch =
                new PendingChangesBeforeSwitch(
                    continueQuestioner,
                    shelveQuestioner,
                    shelveOperations,
                    cla.ContainsOption("--xml") || cla.ContainsOption("--machinereadable"),
                    null,
                    notifier);

            // A path outside every workspace ends the command here with a CmException.
            if (wkInfo == null)
                throw new CmException("ISNOT_WK", path);

            // Non-null only when --changeset was given; then the operation is checked as a switch
            // with AllowSwitch, otherwise as a plain update with AllowUpdate.
            Selectors.WorkspaceSelector selector = GetSelector(
                path, cla, UnityOrgResolver);

            PendingChangesBeforeSwitchResult beforeSwitchResult = selector != null ?
                pendingChangesBeforeSwitch.AllowSwitch(
                    wkInfo, selector, updateFlags, SetSelectorFlags.None) :
                pendingChangesBeforeSwitch.AllowUpdate(wkInfo, updateFlags);

            // A declined check is not an error and exits with 0 without updating.
            if (!beforeSwitchResult.IsOperationAllowed)
            {
                return 0;
            }

            // Even after the check allows it, a switch with a selector refuses to run while the
            // workspace still has a changes tree.
            if (selector != null &&
                BaseCommandsImpl.GetChangesTree(wkInfo) != null)
            {
                throw new PendingChangesException(
                    "CANNOT_SWITCH_WITH_PENDING_CHANGES");
            }

            // Adds UpdateFlags.Cloaked when the target path matches the workspace's cloaked rules
            // built from GlobalConfig.
            WkCloakedFilesFilter cloakedFilter =
                WkCloakedFilesFilter.CreateForWorkspace(
                    GlobalConfig.Instance, wkInfo, true);

            if (cloakedFilter.IsCloaked(path))
                updateFlags |= UpdateFlags.Cloaked;

            IUpdateResult updateResult2 = showProgress ?
                LaunchUpdateWithDynamicProgress(
                    wkInfo, path, updateFlags,
                    cla, UnityOrgResolver) :
                LaunchUpdate(
                    notifier, wkInfo, path, updateFlags,
                    cla, UnityOrgResolver);

            // Null comes only from LaunchUpdate's handling of the two incoming-changes errors,
            // whose message has already been printed.
            if (updateResult2 == null)
                return MERGE_NEEDED_ERROR_CODE;

            if (updateResult2.HasErrors())
            {
                if (showProgress)
                {
                    NotifyUpdate.Result(notifier, updateResult2);
                }

                return 1;
            }

            // Reached only after a successful update: PendingChangesAfterSwitch.Apply receives
            // beforeSwitchResult together with shelve-apply operations and a conflicts questioner.
            ICalculateApplyShelveAfterSwitchOperations calculateApplyShelveOperations =
                new CliCalculateApplyShelveAfterSwitchOperations(
                    null, notifier, GetConsoleReader());

            IApplyShelveWithConflictsQuestioner applyShelveQuestioner =
                new CliApplyShelveWithConflictsQuestioner(
                    GetConsolePrinter(), GetConsoleReader(),
                    mbIsSilent |
                    KnownCommandOptions.SkipInterative.IsIgnoreQuestionsSet(cla));

            PendingChangesAfterSwitch pendingChangesAfterSwitch =
                new PendingChangesAfterSwitch(
                    calculateApplyShelveOperations,
                    applyShelveQuestioner,
                    notifier);

            pendingChangesAfterSwitch.Apply(
                wkInfo, beforeSwitchResult);

            return 0;
        }

        /// <summary>
        /// With no path, the current workspace is used and its ClientPath becomes the path;
        /// otherwise the path is made absolute and wkInfo is null when it lies outside any
        /// workspace.
        /// </summary>
        void SolveWorkspaceInfoAndPath(
            string path, out WorkspaceInfo wkInfo, out string solvedPath)
        {
            wkInfo = null;
            solvedPath = path;

            if (string.IsNullOrEmpty(path))
            {
                wkInfo = GetCurrentWorkspace(true);
                solvedPath = wkInfo.ClientPath;
                return;
            }

            solvedPath = Path.GetFullPath(path);
            wkInfo = GetWorkspaceFromPath(solvedPath, false);
        }

        /// <summary>
        /// True only at the workspace root and without --changeset; a subdirectory or an explicit
        /// changeset needs the general launch path.
        /// </summary>
        static bool CanSwitchToLast(
            CommandLineArguments cla,
            bool isWkRoot)
        {
            return cla["--changeset"] == null && isWkRoot;
        }

        /// <summary>
        /// A null workspace gives false; otherwise the paths are compared with
        /// PathHelper.IsSamePath, so a subfolder of the root returns false.
        /// </summary>
        static bool IsWkRoot(string path, WorkspaceInfo wkInfo)
        {
            if (wkInfo == null)
                return false;

            return PathHelper.IsSamePath(path, wkInfo.ClientPath);
        }

        /// <summary>
        /// Updates every workspace whose root is contained in path. An empty path, or a path that
        /// itself belongs to a workspace, fails with 1; when no workspace is found it returns 0
        /// with no output.
        /// </summary>
        int UpdateWorkspacesInPath(
            CommandLineArguments cla,
            UpdateFlags updateFlags,
            string path,
            ICmdNotifier notifier)
        {
            if (string.IsNullOrEmpty(path))
            {
                notifier.NotifyError(
                    BaseCommandsLocalization.GetString(
                        MessageId.ErrorPathNotSpecifiedNoWk));
                return 1;
            }

            path = Path.GetFullPath(path);
            path = Codice.Client.Common.Platform.GetSymLinkPath(path);

            WorkspaceInfo wkInfo = GetWorkspaceFromPath(path, false);
            if (wkInfo != null)
            {
                notifier.NotifyError(BaseCommandsLocalization.GetString(
                    MessageId.ErrorWkIsInPath));
                return 1;
            }

            IBaseCommands baseCommands = BuildBaseCommands();

            bool showProgress = MustShowProgressBar(
                cla, IsOutputRedirected, updateFlags);


            // Candidates are taken from the full workspace list and filtered by containment in
            // path.
            List<WorkspaceInfo> wkInfos = GetWorkspacesInPath(
                baseCommands.GetWorkspaceList(), path);

            if (wkInfos.Count == 0)
                return 0;

            // Unlike the single-workspace branch, no shelve questioner and no shelve operations
            // are passed to PendingChangesBeforeSwitch.
            IContinueWithPendingChangesQuestioner continueQuestioner =
                new CliContinueWithPendingQuestioner(
                    GetConsolePrinter(), GetConsoleReader(),
                    mbIsSilent |
                    KnownCommandOptions.SkipInterative.IsIgnoreQuestionsSet(cla));

            PendingChangesBeforeSwitch pendingChangesBeforeSwitch =
                new PendingChangesBeforeSwitch(
                    continueQuestioner,
                    null,
                    null,
                    cla.ContainsOption("--xml") || cla.ContainsOption("--machinereadable"),
                    null,
                    notifier);

            // One refusing workspace stops the whole batch before anything is updated, and the
            // command still exits with 0.
            if (!PendingChangesAllowsUpdateForWorkspaces(
                wkInfos, updateFlags, pendingChangesBeforeSwitch))
            {
                return 0;
            }

            // wkInfo is null here, so the launch works from path alone.
            IUpdateResult updateResult = showProgress ?
                LaunchUpdateWithDynamicProgress(
                    null, path, updateFlags, cla, UnityOrgResolver) :
                LaunchUpdate(
                    notifier, null, path, updateFlags, cla, UnityOrgResolver);

            if (updateResult == null)
                return MERGE_NEEDED_ERROR_CODE;

            if (!updateResult.HasErrors())
                return 0;

            if (showProgress)
            {
                NotifyUpdate.Result(notifier, updateResult);
            }

            return 1;
        }

        /// <summary>
        /// Runs the latest-in-branch update on a CmThreadWaiter. The first delegate performs the
        /// update with a private UpdateNotifier and stores the result in the captured local. The
        /// third rewrites the console line whenever the built progress text is non-empty. The
        /// second writes the last progress line, ends it, and rethrows any exception the waiter
        /// captured.
        /// </summary>
        IUpdateResult UpdateToLastInCurrentBranchWithDynamicProgress(
            CommandLineArguments cla,
            IBaseCommands baseCommands,
            WorkspaceInfo wkInfo,
            UpdateFlags updFlags)
        {
            IUpdateResult result = null;

            UpdateNotifier updateNotifier = new UpdateNotifier();

            CmThreadWaiter waiter = new CmThreadWaiter();

            waiter.Execute(delegate
            {
                result = UpdateToLastInCurrentBranch(
                    updateNotifier,
                    cla, baseCommands, wkInfo, updFlags);
            },
            delegate
            {
                string progress = UpdateProgressBuilder.GetProgress(
                    wkInfo.ClientPath, updateNotifier);

                // The leading '\r' moves the cursor to the start of the line, so each progress
                // text overwrites the previous one.
                NotifyMessageWrite("\r" + progress);
                NotifyMessage("\r");
                if (waiter.Exception != null)
                    throw waiter.Exception;
            },
            delegate
            {
                string progress = UpdateProgressBuilder.GetProgress(
                    wkInfo.ClientPath, updateNotifier);

                if (string.IsNullOrEmpty(progress))
                    return;

                NotifyMessageWrite("\r" + progress);
            });

            return result;
        }

        /// <summary>
        /// Delegates to IBaseCommands.UpdateToLatest with the --format string, XML settings and
        /// merge controller; notifier is either the command or the UpdateNotifier used for
        /// progress.
        /// </summary>
        IUpdateResult UpdateToLastInCurrentBranch(
            ICmdNotifier notifier,
            CommandLineArguments cla,
            IBaseCommands baseCommands,
            WorkspaceInfo wkInfo,
            UpdateFlags updFlags)
        {
            return baseCommands.UpdateToLatest(
                   wkInfo, GetFormatString(cla), GetXmlOutputConfig(cla), updFlags,
                   GetMergeController(cla, notifier), notifier);
        }

        /// <summary>
        /// Checks workspaces in list order and returns false at the first one whose pending changes
        /// block the update; an empty list returns true.
        /// </summary>
        bool PendingChangesAllowsUpdateForWorkspaces(
            List<WorkspaceInfo> wkInfos,
            UpdateFlags updateFlags,
            PendingChangesBeforeSwitch pendingChangesBeforeSwitch)
        {
            foreach (WorkspaceInfo wkInfo in wkInfos)
            {
                PendingChangesBeforeSwitchResult result =
                    pendingChangesBeforeSwitch.AllowUpdate(wkInfo, updateFlags);
                if (!result.IsOperationAllowed)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Uses the same three-delegate threading pattern as the latest-in-branch variant, but
        /// wraps LaunchUpdate and accepts a null wkInfo for the in-path update.
        /// </summary>
        IUpdateResult LaunchUpdateWithDynamicProgress(
            WorkspaceInfo wkInfo,
            string path,
            UpdateFlags flags,
            CommandLineArguments cla,
            IUnityOrgResolver unityOrgResolver)
        {
            IUpdateResult result = null;

            UpdateNotifier updateNotifier = new UpdateNotifier();

            // if wkInfo is null it means update all wks, so wkPath = empty
            string wkPath = wkInfo == null ? string.Empty : wkInfo.ClientPath;

            CmThreadWaiter waiter = new CmThreadWaiter();

            waiter.Execute(delegate
                {
                    result = LaunchUpdate(updateNotifier, wkInfo,
                        path, flags, cla, unityOrgResolver);
                },
                delegate
                {
                    string progress = UpdateProgressBuilder.GetProgress(
                        wkPath, updateNotifier);

                    NotifyMessageWrite("\r" + progress);
                    NotifyMessage("\r");
                    if (waiter.Exception != null)
                        throw waiter.Exception;
                },
                delegate
                {
                    string progress = UpdateProgressBuilder.GetProgress(
                        wkPath, updateNotifier);

                    if (string.IsNullOrEmpty(progress))
                        return;

                    NotifyMessageWrite("\r" + progress);
                });

            return result;
        }

        /// <summary>
        /// Builds a new UpdateLauncher per call and passes path, --format, XML settings, the merge
        /// controller and the --changeset selector, which GetSelector resolves again here from
        /// path.
        /// </summary>
        IUpdateResult LaunchUpdate(
            ICmdNotifier notifier,
            WorkspaceInfo wkInfo,
            string path,
            UpdateFlags flags,
            CommandLineArguments cla,
            IUnityOrgResolver unityOrgResolver)
        {
            UpdateLauncher ul = new UpdateLauncher(
                wkInfo,
                flags,
                notifier);

            try
            {
                return ul.Launch(
                    path,
                    GetFormatString(cla),
                    GetXmlOutputConfig(cla),
                    GetMergeController(cla, notifier),
                    GetSelector(path, cla, unityOrgResolver));
            }
            catch (CmClientException e)
            {
                // Only these two incoming-changes errors become a printed message and a null
                // result, which callers map to exit code 2; every other client exception
                // propagates.
                if (e.KeyMessage != "INCOMING_CHANGES_DONT_MERGE" &&
                    e.KeyMessage != "INCOMING_CHANGES_CANNOT_CALCULATE_MERGE")
                {
                    throw;
                }

                NotifyError(notifier, GetErrorFormatString(cla), e);
                return null;
            }
        }

        /// <summary>
        /// Without --errorformat the bare message is printed. With it, the message and
        /// MERGE_NEEDED_ERROR_CODE fill arguments 0 and 1, the same order as the names in
        /// GetErrorFormatString; for example, a resulting format '{0} (code {1})' prints the
        /// message followed by '(code 2)'.
        /// </summary>
        static void NotifyError(ICmdNotifier notifier,
            string errorFormat, Exception ex)
        {
            if (errorFormat == null)
            {
                notifier.NotifyError(ex.Message);
                return;
            }

            notifier.NotifyError(string.Format(
                errorFormat, ex.Message, MERGE_NEEDED_ERROR_CODE));
        }

        /// <summary>
        /// Called by the update when a merge is needed; it runs the incoming-changes merge with the
        /// stored notifier, console reader and default resolution options, and passes
        /// mbIsMergeAllowed through.
        /// </summary>
        class UpdateCmdMergeController : IRunMergeDuringUpdate
        {
            internal UpdateCmdMergeController(
                ICmdNotifier notifier,
                IConsoleReader reader,
                bool bIsMergeAllowed)
            {
                mNotifier = notifier;
                mReader = reader;
                mbIsMergeAllowed = bIsMergeAllowed;
            }

            void IRunMergeDuringUpdate.ProcessMerge(
                WorkspaceInfo wkInfo,
                MergeSource mergeSource,
                MountPointWithPath mount)
            {
                IncomingChangesCmd.RunFromMergeSource(
                    wkInfo,
                    mount,
                    mergeSource,
                    mNotifier,
                    mReader,
                    IncomingChangesCmd.BuildDefaultResolutionOptions(),
                    mbIsMergeAllowed);
            }

            readonly ICmdNotifier mNotifier;
            readonly IConsoleReader mReader;
            readonly bool mbIsMergeAllowed;
        }

        /// <summary>
        /// Creates a fresh controller on each call; merging is allowed unless --dontmerge is
        /// present.
        /// </summary>
        IRunMergeDuringUpdate GetMergeController(
            CommandLineArguments cla, ICmdNotifier notifier)
        {
            return new UpdateCmdMergeController(
                notifier, GetConsoleReader(), cla["--dontmerge"] == null);
        }

        /// <summary>
        /// Returns null when --changeset is absent or empty, which means a plain update rather than
        /// a switch.
        /// </summary>
        Selectors.WorkspaceSelector GetSelector(string path,
            CommandLineArguments cla, IUnityOrgResolver unityOrgResolver)
        {
            string stringChangeset = cla["--changeset"];
            if (string.IsNullOrEmpty(stringChangeset))
                return null;

            return GetSelector(path, stringChangeset, unityOrgResolver);
        }

        /// <summary>
        /// Edits the workspace's current selector in place and returns it. First the changeset and
        /// its branch must exist. Then every item selector of each repository selector naming the
        /// changeset's repository gets the changeset number; for changeset 42, each matching item's
        /// branch changeset becomes "42". If no item was set, including when matching repositories
        /// have empty item lists, it throws CHANGET_NOT_LOAD_ON_CONF.
        /// </summary>
        Selectors.WorkspaceSelector GetSelector(
            string path, string cs, IUnityOrgResolver unityOrgResolver)
        {
            WorkspaceInfo wkInfo = GetWorkspaceFromPath(path);

            Selectors.WorkspaceSelector currentSelector =
                GetCurrentSelector(wkInfo, path);

            RepositoryInfo repInfo = GetRepositoryFromPath(wkInfo, path);
            ChangesetSpec changesetSpec = GetChangesetSpec(
                repInfo, cs, unityOrgResolver);

            AssertChangesetBranchExists(repInfo, changesetSpec);

            bool bFound = false;

            foreach (Selectors.RepositorySelector repSelector in
                currentSelector.Selectors)
            {
                if (!IsSameRepository(repSelector.name,
                    changesetSpec.repSpec))
                    continue;

                foreach (Selectors.ItemSelector itemSel in repSelector.items)
                {
                    itemSel.branch.changeset = changesetSpec.csNumber.ToString();
                    bFound = true;
                }
            }

            if (bFound)
                return currentSelector;

            throw new CmClientException(
                "CHANGET_NOT_LOAD_ON_CONF", changesetSpec.csNumber);
        }

        /// <summary>
        /// Parses the selector's repository text into a spec, then compares servers through
        /// ServerLocator and names with case-sensitive string equality; both must match.
        /// </summary>
        static bool IsSameRepository(string rep1, RepositorySpec repSpec2)
        {
            SpecGenerator specGenerator = new SpecGenerator();

            RepositorySpec repSpec1 =
                specGenerator.GenRepositorySpec(false, rep1, null);

            bool bSameServer = ServerLocator.Get().AreSameServer(
                repSpec1.Server, repSpec2.Server);
            bool bSameRepositoryName = repSpec1.Name.Equals(repSpec2.Name);

            return bSameRepositoryName && bSameServer;
        }

        /// <summary>
        /// Asks the connection's selector handler for the workspace's selector and throws
        /// MSG_NO_SELECTOR when it returns none.
        /// </summary>
        Selectors.WorkspaceSelector GetCurrentSelector(
            WorkspaceInfo wkInfo, string path)
        {
            ISelectorHandler selHandler =
                CmConnection.Get().GetSelectorHandler();

            Selectors.WorkspaceSelector selector = selHandler.GetSelector(wkInfo, false);

            if (selector == null)
            {
                throw new CmException(
                    "MSG_NO_SELECTOR", wkInfo.ClientPath);
            }

            return selector;
        }

        /// <summary>
        /// The default repository lets a bare changeset text resolve against the workspace's
        /// repository; when no spec is produced, ExceptIncorrectSpec is called with the raw text.
        /// </summary>
        static ChangesetSpec GetChangesetSpec(RepositoryInfo defaultRep,
            string cs, IUnityOrgResolver unityOrgResolver)
        {
            SpecGenerator specGenerator = new SpecGenerator(
                defaultRep);

            ChangesetSpec result =
                specGenerator.GenChangesetSpec(false, cs, unityOrgResolver);

            if (result == null)
                        specGenerator.ExceptIncorrectSpec(cs);

            return result;
        }

        /// <summary>
        /// Two checks: the spec must resolve to a ChangesetInfo (else CHANGESET_DOESNTEXIST), and
        /// the changeset's branch must be found on the spec's server (else BR_NOT_FOUND).
        /// </summary>
        static void AssertChangesetBranchExists(
            RepositoryInfo defaultRep, ChangesetSpec spec)
        {
            SpecResolver specResolver = new SpecResolver(defaultRep);
            ChangesetInfo changesetInfo = specResolver.GetObjectInfoFromSpec(
                spec) as ChangesetInfo;

            if (changesetInfo == null)
                throw new CmException(
                    "CHANGESET_DOESNTEXIST", spec.csNumber);

            Codice.CM.Interfaces.IBranchHandler branchHandler =
                CmConnection.Get().GetBranchHandler(spec.repSpec.Server);

            BranchInfo resultBranchInfo = branchHandler.GetBranchInfo(
                changesetInfo.RepId, changesetInfo.BranchId);

            if (resultBranchInfo == null)
                throw new CmException(
                    "BR_NOT_FOUND", changesetInfo.BranchId);
        }

        /// <summary>
        /// Builds the error format from --errorformat; the names 'message' and 'code' line up with
        /// the two arguments NotifyError passes.
        /// </summary>
        static string GetErrorFormatString(CommandLineArguments cla)
        {
            return FormatString.GetInfoFormatString(
                cla["--errorformat"],
                null,
                new object[]{
                    "message",
                    "code" });
        }

        /// <summary>
        /// Builds the output format from --format; the listed values stand for the path, date,
        /// owner and changeset fields, in that order.
        /// </summary>
        static string GetFormatString(CommandLineArguments cla)
        {
            return FormatString.GetInfoFormatString(
                cla["--format"],
                null,
                new object[]{
                    "path", DateTime.Now, "owner",
                    "changeset" });
        }

        /// <summary>
        /// A null list gives an empty list; otherwise the method keeps, in the original order, each
        /// workspace whose ClientPath IsContainedOn path, e.g. path /src keeps /src/a but not
        /// /other.
        /// </summary>
        List<WorkspaceInfo> GetWorkspacesInPath(
            WorkspaceInfo[] allWkInfos,
            string path)
        {
            if (allWkInfos == null)
                return new List<WorkspaceInfo>(0);

            List<WorkspaceInfo> result = new List<WorkspaceInfo>(
                allWkInfos.Length);
            for (int i = 0; i < allWkInfos.Length; ++i)
            {
                if (PathHelper.IsContainedOn(
                    allWkInfos[i].ClientPath, path))
                    result.Add(allWkInfos[i]);
            }

            return result;
        }

        /// <summary>
        /// Precedence: silent mode or --machinereadable always disables the bar, even with
        /// --forcedetailedprogress; that option then enables the bar even when output is
        /// redirected.
        /// </summary>
        static bool MustShowProgressBar(CommandLineArguments cla,
            bool bIsOutputRedirected, UpdateFlags updateFlags)
        {
            if (CheckUpdateFlags.IsSilent(updateFlags) ||
                cla["--machinereadable"] != null)
                return false;

            if (cla["--forcedetailedprogress"] != null)
                return true;

            // Show progress bar only
            // when the output is interactive.
            return !bIsOutputRedirected;
        }

        /// <summary>
        /// The set of options accepted by the check in Execute.
        /// </summary>
        static List<string> GetOptions()
        {
            List<string> options = new List<string>();

            KnownCommandOptions.Update.Add(options);
            KnownCommandOptions.MachineReadable.Add(options);
            KnownCommandOptions.SkipInterative.Add(options);

            return options;
        }

        const string DEFAULT_FORMAT_STRING = null;

        /// <summary>
        /// Set from the update flags in Execute and read by NotifyMessage and by each questioner.
        /// </summary>
        bool mbIsSilent;

        /// <summary>
        /// Exit code returned when LaunchUpdate yields null; it is also passed as the code argument
        /// of --errorformat.
        /// </summary>
        const int MERGE_NEEDED_ERROR_CODE = 2;
    }
}
