/*
 * Runs the workspace status console command. GetUserOptions checks the switches and folds them
 * into a StatusUserOptions, including a flag set of the change kinds to search for. Execute then
 * fills a WorkspaceStatusOutput in steps: the workspace status, the header with configuration,
 * merge links and head changeset, the pending changes, the changelists and a merges searcher. Each
 * step is gated by those options. A printer chosen from the format switches prints the result.
 * Execute returns 1 when the options are invalid or the status cannot be obtained, and 0
 * otherwise.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Codice.Client.BaseCommands;
using Codice.Client.BaseCommands.Changelist;
using static Codice.Client.BaseCommands.SearchChanges;
using Codice.Client.BaseCommands.WkStatus.Printers;
using Codice.Client.Commands;
using Codice.Client.Commands.Merge;
using Codice.Client.Common;
using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.CM.WorkspaceServer.DataStore.ChangeList;
using Codice.CM.WorkspaceServer.DataStore.Merge;
using Codice.Client.Cm.Commands.WkStatus.Printers;
using Spectre.Console;
using StringComparison = System.StringComparison;

namespace Codice.Client.Cm.Commands
{
    internal class WorkspaceStatusCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_WORKSPACESTATUS");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_WORKSPACESTATUS");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_WORKSPACESTATUS");
        }

        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier notifier = this;
                
            StatusUserOptions userOptions = GetUserOptions(notifier, cla);

            // Null means CheckCommandOptions rejected the switches and the error has already been
            // reported; the usage text follows.
            if (userOptions == null)
            {
                notifier.NotifyError(GetUsage(cla));
                return 1;
            }

            // The short format and XML output are rejected together before any workspace work is
            // done.
            if (userOptions.xmlConfig != null && userOptions.bShortOutputFormat)
            {
                notifier.NotifyError(
                BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.ShortAndXmlNotAllowed));
                return 1;
            }

            WorkspaceStatusCmdImpl cmdImpl = new WorkspaceStatusCmdImpl(notifier);

            WorkspaceStatusOutput output = new WorkspaceStatusOutput();

            // --nostatus, --noheader and --short skip the status lookup; a null status from the
            // implementation ends the command with 1.
            if (!userOptions.bNoStatus)
            {
                IList status = cmdImpl.GetStatus(userOptions.wkInfo, userOptions.bSelector);

                if (status == null)
                    return 1;

                output.SetWorkspaceStatus(status);
            }

            output.PrintHeadOnly = userOptions.bHead;
                
            // The header section also runs by default, because bNewHeader is true unless --cset or
            // --compact is given.
            if (userOptions.bPrintWkConfig || userOptions.bNewHeader || userOptions.bHead)
            {
                WorkspaceConfigurationCalculator configCalculator = 
                    new WorkspaceConfigurationCalculator();
                configCalculator.Calculate(userOptions.wkInfo, mbMachineReadable);

                string wkConfig = configCalculator.GetWorkingModeCode();

                output.SetWorkspaceConfiguration(
                    WorkingModeCode.GetWorkingModeString(wkConfig),
                    WorkingModeCode.GetSpecPrefix(wkConfig),
                    configCalculator.GetWorkingObject(),
                    configCalculator.GetRepository());

                // Pending merge links are only gathered when changes are going to be computed.
                if (!userOptions.bNoChanges)
                {
                    output.SetPendingMergeLinks(cmdImpl.GetPendingMergeLinks(userOptions.wkInfo));
                }

                RepositoryInfo repInfo = GetRepositoryFromPath(
                    userOptions.wkInfo, userOptions.wkInfo.ClientPath);

                if (repInfo == null)
                    throw new CmException("COULDNT_GET_REPOSITORY_FROM_PATH", userOptions.wkInfo.ClientPath);

                // GetShelveset returns int.MaxValue when the workspace is not on a shelveset; in
                // that case the head changeset of the working branch is used. For shelveset 12 it
                // returns -12.
                long shelveset = GetShelveset(configCalculator);

                if (shelveset == int.MaxValue)
                    shelveset = GetHeadChangeset(userOptions.wkInfo, repInfo);

                output.SetHeadWorkspaceStatus(repInfo.GetRepSpec(), shelveset);
            }
            
            // The full listing of status and changes is printed only when neither part was
            // suppressed and the output is not XML.
            output.PrintStatusAndChanges = !userOptions.bNoStatus
                                                && !userOptions.bNoChanges
                                                && userOptions.xmlConfig == null;

            WorkspaceStatusResult result = null;
                
            // The spinner version is used only when output goes to an interactive console, which
            // keeps redirected output free of progress text.
            if (!userOptions.bNoChanges)
            {
                if (IsOutputRedirected)
                    result = GetChanges(cmdImpl, userOptions);
                else
                    result = GetChangesWithBeautifulNotification(cmdImpl, userOptions);
            }

            output.SetStatusResult(result);

            // Conflict marker files need both the computed changes and one of the header modes.
            if (result != null &&
                (userOptions.bPrintWkConfig || userOptions.bNewHeader || userOptions.bHead))
            {
                output.SetConflictMarkersFiles(cmdImpl.GetConflictMarkersFiles(
                    userOptions.wkInfo, result.Changes));
            }

            // The finder is built here only for changelists; GetChangesMergesSearcher reuses it or
            // builds its own, so at most one is created per run.
            IChangedItemsMergesFinder mergesFinder = null;

            // Starts empty so the output always receives a non-null list, even without
            // --changelists.
            List<ChangeList> changelists = new List<ChangeList>();
                
            if (userOptions.bWithChangelists && result != null)
            {
                mergesFinder = GetChangedItemsMergesFinder(userOptions.wkInfo);

                changelists = GetChangeLists(
                    userOptions,
                    result.Changes,
                    mergesFinder);
            }

            output.SetChangeLists(changelists);

            output.SetChangesMergesSearcher(
                GetChangesMergesSearcher(cmdImpl, mergesFinder, userOptions));

            IWorkspaceStatusPrinter printer = GetWorkspaceStatusPrinter(
                notifier, userOptions, mbMachineReadable);

            printer.PrintOutput(output);

            return 0;
        }

        /// <summary>
        /// Runs GetChanges inside a Spectre.Console status spinner; the result is captured by the
        /// lambda because Start takes a callback and returns nothing.
        /// </summary>
        static WorkspaceStatusResult GetChangesWithBeautifulNotification(
            WorkspaceStatusCmdImpl cmdImpl,
            StatusUserOptions userOptions)
        {
            WorkspaceStatusResult result = null;
                
            AnsiConsole.Status()
                .Start("Finding pending changes...",
                    ctx => {
                        result = GetChanges(cmdImpl, userOptions);
                    });

            return result;
        }

        /// <summary>
        /// A full-workspace run scans the whole workspace; otherwise only the given path is
        /// scanned, recursing to any depth.
        /// </summary>
        static WorkspaceStatusResult GetChanges(
            WorkspaceStatusCmdImpl cmdImpl,
            StatusUserOptions userOptions)
        {
            if (userOptions.bFullWkChanges)
            {
                return cmdImpl.GetChanges(userOptions.wkInfo,
                    userOptions.statusOptions,
                    userOptions.matchingOptions);
            }
                
            return cmdImpl.GetChanges(userOptions.wkInfo,
                userOptions.path,
                userOptions.statusOptions,
                userOptions.matchingOptions,
                RecursionDepth.Infinity);
        }

        /// <summary>
        /// Machine-readable mode turns off the new header and the pretty format and forces the
        /// legacy table format. CheckedForChanged is true only when Changed is set and
        /// SkipCheckedOutChanged is not.
        /// </summary>
        static IWorkspaceStatusPrinter GetWorkspaceStatusPrinter(
            ICmdNotifier notifier,
            StatusUserOptions options,
            bool bMachineReadable)
        {
            WorkspaceStatusPrinterParams printerParams = new WorkspaceStatusPrinterParams();
            printerParams.IsMachineReadable = bMachineReadable;
            printerParams.HasToPrintHeadersInLegacyFormat = options.bPrintHeadersInLegacyFormat;

            printerParams.IsShortOutputFormat = options.bShortOutputFormat;

            printerParams.HasToForcePrintWkRootRelativePaths = options.bForceWkRootRelativePrinting;
            printerParams.HasToForcePrintFullPaths = options.bForceFullPathsPrinting;
            printerParams.NewHeader = options.bNewHeader && !bMachineReadable;
            printerParams.LegacyTableFormat = options.bLegacyTableFormat || bMachineReadable;
            printerParams.PrettyFormat = options.bPrettyFormat && !bMachineReadable;
            printerParams.CheckedForChanged =
                AreAllSet(options.statusOptions, WorkspaceStatusOptions.Changed) &&
                !AreAllSet(options.statusOptions, WorkspaceStatusOptions.SkipCheckedOutChanged);
            printerParams.IncludeRevId =
                options.bIncludeRevId;

            return GetPrinter(notifier, options, printerParams);
        }

        /// <summary>
        /// The first match wins: legacy table (from --compact, --short or machine-readable), then
        /// XML, then pretty (only when output is not redirected), then the default printer. So
        /// --compact with --xml yields the legacy printer.
        /// </summary>
        static IWorkspaceStatusPrinter GetPrinter(
            ICmdNotifier notifier,
            StatusUserOptions options,
            WorkspaceStatusPrinterParams printerParams)
        {
            if (printerParams.LegacyTableFormat)
                return new LegacyFormatWorkspaceStatusPrinter(
                    options.wkInfo.ClientPath, printerParams, notifier);

            if (options.xmlConfig != null)
            {
                // XML output always uses workspace-root-relative paths and changes the shared
                // params object before the printer is built.
                printerParams.HasToForcePrintWkRootRelativePaths = true;
                return new XmlWorkspaceStatusPrinter(
                    options.wkInfo.ClientPath, options.xmlConfig, printerParams);
            }

            if (printerParams.PrettyFormat && !IsOutputRedirected)
                return new RichConsoleWorkspaceStatusPrinter(
                    options.wkInfo.ClientPath, printerParams, notifier);

            return new WorkspaceStatusPrinter(
                options.wkInfo.ClientPath, printerParams, notifier);
        }

        /// <summary>
        /// Returns null with --nomergesinfo, so the output then carries no merges searcher.
        /// </summary>
        ChangesMergesSearcher GetChangesMergesSearcher(
            WorkspaceStatusCmdImpl cmdImpl,
            IChangedItemsMergesFinder finder,
            StatusUserOptions userOptions)
        {
            if (userOptions.bNoMergesInfo)
                return null;

            if (finder == null)
                finder = GetChangedItemsMergesFinder(userOptions.wkInfo);

            return cmdImpl.GetChangesMergesSeacher(finder);
        }

        IChangedItemsMergesFinder GetChangedItemsMergesFinder(WorkspaceInfo wkInfo)
        {
            return MergeDataStoreFactory.BuildChangedItemsMergesFinder(wkInfo);
        }

        List<ChangeList> GetChangeLists(
            StatusUserOptions userOptions,
            IList<ChangeInfo> changes,
            IChangedItemsMergesFinder finder)
        {
            ChangeListStorage storage = ChangeListStorage.CreateFromWorkspace(
                userOptions.wkInfo);

            ChangeListBuilder builder = new ChangeListBuilder(finder);

            // Groups the found changes into the changelists loaded from the workspace's storage.
            List<ChangeList> lists = builder.BuildChangeLists(changes, storage);

            // The stored changelists are replaced only after a full-workspace scan that included
            // every change kind and private items.
            if (MatchAllChangesAndPrivates(userOptions))
                UpdateChangeListsStorage.ReplaceAll(lists, storage);

            // With no --changelist name, every list is returned; with a name, the match ignores
            // case under the current culture and yields a one-element list, and an unknown name
            // throws CHANGELIST_NOT_FOUND.
            if (string.IsNullOrEmpty(userOptions.showGivenChangelist))
                return lists;

            foreach (ChangeList changelist in lists)
            {
                if (!changelist.ChangeListInfo.Name.Equals(
                        userOptions.showGivenChangelist, StringComparison.CurrentCultureIgnoreCase))
                    continue;

                List<ChangeList> result = new List<ChangeList>();
                result.Add(changelist);
                return result;
            }

            throw new CmClientException(
                "CHANGELIST_NOT_FOUND", userOptions.showGivenChangelist);
        }

        /// <summary>
        /// Status flags are only ever ORed in here, never cleared, so each later step can only
        /// widen the set of change kinds searched.
        /// </summary>
        StatusUserOptions GetUserOptions(
            ICmdNotifier notifier,
            CommandLineArguments cla)
        {
            string errorMessage;
            if (!CheckCommandOptions.Check(cla, GetOptions(), out errorMessage))
            {
                notifier.NotifyError(errorMessage);
                return null;
            }

            ReadMachineReadableOptions(cla);

            StatusUserOptions result = new StatusUserOptions();

            result.bSelector = cla["--selector"] != null ||
                cla["-s"] != null;

            result.matchingOptions = BuildMovedMatchingOptions.FromCla(cla);

            // --short implies no status section as well as the short format.
            result.bNoStatus = cla["--nostatus"] != null ||
                cla["--noheader"] != null ||
                cla["--short"] != null;

            // bNoChanges can be set again further down by --head, --selector or --cset.
            result.bNoChanges = cla["--header"] != null ||
                cla["--nochanges"] != null;

            result.bNoMergesInfo = cla["--nomergesinfo"] != null;

            result.bShortOutputFormat = cla["--short"] != null;

            result.bForceWkRootRelativePrinting =
                cla["--wkrootrelativepaths"] != null || cla["--wrp"] != null;

            result.bForceFullPathsPrinting =
                cla["--fullpaths"] != null || cla["--fullpath"] != null || cla["--fp"] != null;

            result.bPrintWkConfig = cla["--wkconfig"] != null;

            result.bNewHeader = cla["--cset"] == null && cla["--compact"] == null;

            result.bHead = cla["--head"] != null;

            result.bLegacyTableFormat = cla["--compact"] != null || cla["--short"] != null;

            result.bPrettyFormat = cla["--pretty"] != null;

            result.bWithChangelists = cla["--changelists"] != null ||
                cla["--changelist"] != null;

            result.bIncludeRevId = cla["--includeRevId"] != null;

            result.xmlConfig = GetXmlOutputConfig(cla);

            // In machine-readable, compact, short or XML mode, SkipCheckedOutChanged is added
            // unless --iscochanged is given.
            if (mbMachineReadable || result.bLegacyTableFormat || result.xmlConfig != null)
            {
                if (!cla.ContainsOption("--iscochanged"))
                {
                    result.statusOptions |= WorkspaceStatusOptions.SkipCheckedOutChanged;
                }
            }

            if (result.bWithChangelists)
                SetControlledChanged(result);

            result.showGivenChangelist = cla["--changelist"];

            // These switches are header-only views, so change detection is turned off even if
            // other switches asked for it.
            if (result.bHead || result.bSelector || cla["--cset"] != null)
            {
                result.bNoChanges = true;
            }

            // With no argument, the current directory is used and the whole workspace is scanned.
            // A "wk:" spec also means the whole workspace, and then path stays null.
            string argument = cla.ReadArgument();
            if (cla.ArgumentReadCount() == 0)
            {
                argument = Platform.GetPath(CurrentDirectory.Get());

                result.bFullWkChanges = true;
            }

            if (IsWorkspaceSpec(argument))
            {
                result.bFullWkChanges = true;
            }

            result.wkInfo = GetWorkspaceInfo(argument);
            result.path = result.bFullWkChanges ? null : argument;

            // Legacy-format headers are printed unless --noheaders is given.
            result.bPrintHeadersInLegacyFormat = cla["--noheaders"] == null;

            if (cla["--controlledchanged"] != null)
                SetControlledChanged(result);

            // --all, or the absence of every search-type switch, adds all change kinds plus
            // private items. --cloaked, --symlink, --hiddenchanged, --dirwithchanges and
            // --cutignored are not search types, so --cloaked alone yields
            // ALL_CHANGES_AND_PRIVATES | Cloaked.
            if (cla["--all"] != null || !IsSearchTypeDefined(cla))
                SetAllChangedAndPrivatesOptions(result);

            // Each explicit switch is applied on top of those defaults.
            SetIndividualOptions(result, cla);

            // A set left empty, or holding only Symlink, gets the controlled change kinds.
            if (result.statusOptions == WorkspaceStatusOptions.None ||
                result.statusOptions == WorkspaceStatusOptions.Symlink)
                SetControlledChanged(result);

            return result;
        }

        /// <summary>
        /// These are the switches CheckCommandOptions accepts; the moved-matching and
        /// machine-readable switches are appended by KnownCommandOptions.
        /// </summary>
        static List<string> GetOptions()
        {
            List<string> result = new List<string>()
            {
                "--selector", "-s",

                "--noheader", "--nostatus", "--nochanges", "--header",

                "--controlledchanged",
                "--added", "--checkout",
                "--copied", "--replaced",
                "--deleted", "--moved",
                "--changed",
                "--hiddenchanged",
                "--localdeleted", "--localmoved",
                "--private",
                "--ignored",
                "--cloaked",
                "--cutignored",

                "--noheaders",
                "--dirwithchanges",
                "--nomergesinfo",
                "--short",
                "--wkrootrelativepaths", "--wrp",
                "--fullpaths", "--fullpath", "--fp",

                "--changelists",
                "--changelist",

                "--symlink",

                "--xml",
                "--encoding",

                "--wkconfig",
                "--cset",
                "--head",
                "--compact",

                "--pretty",

                "--all",
                "--iscochanged",

                "--includeRevId"
            };

            KnownCommandOptions.MovedMatching.Add(result);
            KnownCommandOptions.MachineReadable.Add(result);

            return result;
        }

        /// <summary>
        /// Covers checkout, added, Dirty, moved, copied and replaced items; it does not include
        /// Changed or Private.
        /// </summary>
        void SetControlledChanged(StatusUserOptions userOptions)
        {
            userOptions.statusOptions |=
                WorkspaceStatusOptions.Checkout |
                WorkspaceStatusOptions.AddedAll |
                WorkspaceStatusOptions.Dirty |
                WorkspaceStatusOptions.Moved |
                WorkspaceStatusOptions.Copied |
                WorkspaceStatusOptions.Replaced;
        }

        void SetAllChangedAndPrivatesOptions(StatusUserOptions userOptions)
        {
            userOptions.statusOptions |= ALL_CHANGES_AND_PRIVATES;
        }

        void SetIndividualOptions(
            StatusUserOptions userOptions,
            CommandLineArguments cla)
        {
            if (cla["--added"] != null)
                userOptions.statusOptions |= WorkspaceStatusOptions.AddedAll;

            if (cla["--checkout"] != null)
                userOptions.statusOptions |= WorkspaceStatusOptions.Checkout;

            if (cla["--copied"] != null)
                userOptions.statusOptions |= WorkspaceStatusOptions.Copied;

            if (cla["--replaced"] != null)
                userOptions.statusOptions |= WorkspaceStatusOptions.Replaced;

            // --deleted is mapped to the Dirty flag.
            if (cla["--deleted"] != null)
                userOptions.statusOptions |= WorkspaceStatusOptions.Dirty;

            if (cla["--moved"] != null)
                userOptions.statusOptions |= WorkspaceStatusOptions.Moved;

            if (cla["--localdeleted"] != null)
                userOptions.statusOptions |= WorkspaceStatusOptions.LocallyDeleted;

            if (cla["--localmoved"] != null)
                userOptions.statusOptions |= WorkspaceStatusOptions.LocallyMoved;

            if (cla["--private"] != null)
                userOptions.statusOptions |= WorkspaceStatusOptions.Private;

            if (cla["--changed"] != null)
                userOptions.statusOptions |= WorkspaceStatusOptions.Changed;

            // --hiddenchanged implies --changed.
            if (cla["--hiddenchanged"] != null)
            {
                userOptions.statusOptions |= WorkspaceStatusOptions.Changed;
                userOptions.statusOptions |= WorkspaceStatusOptions.HiddenChanged;
            }

            if (cla["--ignored"] != null)
                userOptions.statusOptions |= WorkspaceStatusOptions.Ignored;

            if (cla["--cloaked"] != null)
                userOptions.statusOptions |= WorkspaceStatusOptions.Cloaked;

            if (cla["--dirwithchanges"] != null)
                userOptions.statusOptions |= WorkspaceStatusOptions.DirAtLeastWithOneChange;

            if (cla["--cutignored"] != null)
                userOptions.statusOptions |= WorkspaceStatusOptions.CutIgnored;

            if (cla["--symlink"] != null)
                userOptions.statusOptions |= WorkspaceStatusOptions.Symlink;
        }

        /// <summary>
        /// Only these switches count as choosing what to search for; the rest leave the all-changes
        /// default in place.
        /// </summary>
        static bool IsSearchTypeDefined(CommandLineArguments cla)
        {
            if (cla["--controlledchanged"] != null)
                return true;

            if (cla["--added"] != null)
                return true;

            if (cla["--checkout"] != null)
                return true;

            if (cla["--copied"] != null)
                return true;

            if (cla["--replaced"] != null)
                return true;

            if (cla["--deleted"] != null)
                return true;

            if (cla["--moved"] != null)
                return true;

            if (cla["--localdeleted"] != null)
                return true;

            if (cla["--localmoved"] != null)
                return true;

            if (cla["--private"] != null)
                return true;

            if (cla["--changed"] != null)
                return true;

            return cla["--ignored"] != null;
        }
            
        /// <summary>
        /// The "wk:" prefix test is case-sensitive.
        /// </summary>
        bool IsWorkspaceSpec(string arg)
        {
            return arg.StartsWith("wk:");
        }

        WorkspaceInfo GetWorkspaceInfo(string arg)
        {
            IWorkspaceHandler wkHandler =
                CmConnection.Get().GetWorkspaceHandler();

            return GetWorkspaceFromArgument(wkHandler, arg);
        }

        /// <summary>
        /// Returns the negated id for a workspace in "SH" mode whose working object parses as a
        /// number, for example "57" gives -57. Any other mode returns the int.MaxValue sentinel
        /// that Execute checks.
        /// </summary>
        static long GetShelveset(WorkspaceConfigurationCalculator wkConfigCalculator)
        {
            string wkMode = wkConfigCalculator.GetWorkingModeCode();
            string wkObject = wkConfigCalculator.GetWorkingObject();

            if (wkMode == "SH" &&
            long.TryParse(wkObject, out var shelvesetId))
            {
                return -shelvesetId;
            }

            return int.MaxValue;
        }

        /// <summary>
        /// Finds the working branch through the mount point of the workspace root.
        /// INVALID_CHANGESET_ID is returned when either the branch or its last changeset is
        /// missing.
        /// </summary>
        static long GetHeadChangeset(
            WorkspaceInfo wkInfo, RepositoryInfo repInfo)
        {
            IWorkspaceTreeHandler wkTreeHandler =
                CmConnection.Get().GetWorkspaceTreeHandler();

            MountPointWithPath mountPoint = wkTreeHandler.GetMountPointFromPath(
                wkInfo, wkInfo.ClientPath);

            BranchInfo wkBranchInfo =
                WorkingBranchCalculator.GetWorkingBranch(wkInfo, mountPoint);

            if (wkBranchInfo == null)
                return ChangesetInfo.INVALID_CHANGESET_ID;

            ChangesetInfo headChangeset = CmConnection.Get().GetItemHandler(
                repInfo.Server).GetLastChangesetOnBranch(repInfo.Id, wkBranchInfo.Id);

            if (headChangeset == null)
                return ChangesetInfo.INVALID_CHANGESET_ID;

            return headChangeset.ChangesetId;
        }

        /// <summary>
        /// True only for a full-workspace scan whose flags include every bit of
        /// ALL_CHANGES_AND_PRIVATES; extra bits are allowed.
        /// </summary>
        static bool MatchAllChangesAndPrivates(StatusUserOptions userOptions)
        {
            if (!userOptions.bFullWkChanges)
                return false;

            return AreAllSet(userOptions.statusOptions, ALL_CHANGES_AND_PRIVATES);
        }

        /// <summary>
        /// True when every bit of matchTo is present: options Changed|Private against Changed gives
        /// true, against Changed|Checkout gives false.
        /// </summary>
        static bool AreAllSet(
            WorkspaceStatusOptions options, WorkspaceStatusOptions matchTo)
        {
            return ((options & matchTo) == matchTo);
        }

        /// <summary>
        /// Ignored, Cloaked, HiddenChanged, Symlink and the directory and cut-ignored flags are not
        /// part of this set.
        /// </summary>
        const WorkspaceStatusOptions ALL_CHANGES_AND_PRIVATES =
            WorkspaceStatusOptions.Changed |
            WorkspaceStatusOptions.Checkout |
            WorkspaceStatusOptions.AddedAll |
            WorkspaceStatusOptions.Private |
            WorkspaceStatusOptions.Dirty |
            WorkspaceStatusOptions.LocallyDeleted |
            WorkspaceStatusOptions.Moved |
            WorkspaceStatusOptions.LocallyMoved |
            WorkspaceStatusOptions.Copied |
            WorkspaceStatusOptions.Replaced;

        /// <summary>
        /// Filled only by GetUserOptions and then read by Execute and the helpers.
        /// </summary>
        class StatusUserOptions
        {
            internal bool bSelector;
            internal bool bNoStatus;
            internal bool bNoChanges;
            internal bool bFullWkChanges;
            internal bool bNoMergesInfo;
            internal bool bShortOutputFormat;
            internal bool bForceWkRootRelativePrinting;
            internal bool bForceFullPathsPrinting;
            internal bool bPrintWkConfig;
            internal bool bWithChangelists;
            internal bool bIncludeRevId;

            internal string showGivenChangelist;
            /// <summary>
            /// Null when the whole workspace is scanned; otherwise it holds the argument as typed.
            /// </summary>
            internal string path;

            internal WorkspaceInfo wkInfo;

            internal MovedMatchingOptions matchingOptions;

            internal bool bNewHeader;
            internal bool bHead;
            internal bool bLegacyTableFormat;
            internal bool bPrettyFormat;

            internal XmlOutputConfig xmlConfig;

            /// <summary>
            /// Defaults to true; only --noheaders turns it off.
            /// </summary>
            internal bool bPrintHeadersInLegacyFormat = true;

            /// <summary>
            /// Starts at None and gains bits as GetUserOptions runs.
            /// </summary>
            internal WorkspaceStatusOptions statusOptions =
                WorkspaceStatusOptions.None;
        }
    }
}
