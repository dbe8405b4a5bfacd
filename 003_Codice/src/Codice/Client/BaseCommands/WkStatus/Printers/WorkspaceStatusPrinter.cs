/*
 * Turns a WorkspaceStatusOutput into console lines sent through an ICmdNotifier. PrintOutput works
 * in a fixed order: header, optional separator, pending merge links, files with conflict markers,
 * then the change tables. Last, unless the short format is requested, it prints a performance
 * warning when the status result crosses a threshold. Each block that prints anything ends with an
 * empty line from PrintSeparator, and blocks whose input is null or empty print nothing. Header
 * lines, except the legacy configuration line, carry STATUS_PREFIX and their separate fields as
 * extra arguments next to the human text.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Mount;
using Codice.Client.Commands;
using Codice.Client.Common;

namespace Codice.Client.BaseCommands.WkStatus.Printers
{
    /// <summary>
    /// Switches that shape the output; every one defaults to false. This file reads only
    /// IsShortOutputFormat and NewHeader directly and passes the whole set on to the table printer.
    /// </summary>
    public class WorkspaceStatusPrinterParams
    {
        public bool IsMachineReadable = false;
        public bool HasToPrintHeadersInLegacyFormat = false;
        public bool IsShortOutputFormat = false;
        public bool HasToForcePrintWkRootRelativePaths = false;
        public bool HasToForcePrintFullPaths = false;
        public bool NewHeader = false;
        public bool LegacyTableFormat = false;
        public bool PrettyFormat = false;
        public bool CheckedForChanged = false;
        public bool IncludeRevId = false;
    }

    public class WorkspaceStatusPrinter : IWorkspaceStatusPrinter
    {
        /// <summary>
        /// Stores the workspace path, params and notifier without null checks; all later output
        /// goes through this one notifier.
        /// </summary>
        public WorkspaceStatusPrinter(
            string wkPath, 
            WorkspaceStatusPrinterParams printerParams,
            ICmdNotifier notifier)
        {
            mWkPath = wkPath;
            mPrinterParams = printerParams;
            mNotifier = notifier;
        }

        void IWorkspaceStatusPrinter.PrintOutput(WorkspaceStatusOutput output)
        {
            // The header always comes first. The separator after it is printed only when the
            // output asks for status together with changes.
            PrintStatusHeader.Print(output, mPrinterParams, mNotifier);

            if (output.PrintStatusAndChanges)
                PrintSeparator.Print(mNotifier);

            PrintPendingMergeLinks(output.PendingMergeLinks, mNotifier);
            PrintConflictMarkersFiles(output.ConflictMarkersFiles, mNotifier);

            PrintChanges(
                output,
                mPrinterParams,
                mNotifier,
                mWkPath);

            // Short output stops after the change tables, so no performance warning is printed.
            if (mPrinterParams.IsShortOutputFormat)
                return;

            PerformanceThreshold.StatusThreshold perfThreshold =
                PerformanceThreshold.GetPerformanceThresholdForStatus(output.StatusResult);

            // Only a threshold other than Ok produces a warning line.
            if (perfThreshold != PerformanceThreshold.StatusThreshold.Ok)
                PrintPerformanceThresholdInformation.Print(perfThreshold, output.StatusResult, mNotifier);
        }

        static void PrintPendingMergeLinks(
            IDictionary<MountPoint, IList<PendingMergeLink>> pendingMergeLinks,
            ICmdNotifier notifier)
        {
            // Links are grouped by mount point, and each link is printed with its own mount
            // point's repository spec, so links resolve against their own repositories.
            if (pendingMergeLinks == null || pendingMergeLinks.Count == 0)
                return;

            notifier.NotifyRawMessage(
                BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.PendingMergeLinks));

            foreach (KeyValuePair<MountPoint, IList<PendingMergeLink>> item in pendingMergeLinks)
            {
                foreach (PendingMergeLink pendingMergeLink in item.Value)
                {
                    notifier.NotifyRawMessage(
                        PendingMergeLinkPrinter.GetText(
                            item.Key.RepSpec,
                            pendingMergeLink));
                }
            }

            // One separator follows all mount points; there is not one per mount point.
            PrintSeparator.Print(notifier);
        }

        static void PrintConflictMarkersFiles(
            IList<string> conflictMarkersFiles,
            ICmdNotifier notifier)
        {
            if (conflictMarkersFiles == null || conflictMarkersFiles.Count == 0)
                return;

            notifier.NotifyRawMessage(
                BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.ConflictMarkersFiles));

            // Each file is indented two spaces under the localized title.
            foreach (string item in conflictMarkersFiles)
                notifier.NotifyRawMessage(string.Format("  {0}", item));

            PrintSeparator.Print(notifier);
        }

        static void PrintChanges(
            WorkspaceStatusOutput output,
            WorkspaceStatusPrinterParams printerParams,
            ICmdNotifier notifier,
            string wkPath)
        {
            // Without a status result or its change collection nothing is printed, not even an
            // empty table.
            if (output.StatusResult == null || output.StatusResult.Changes == null)
                return;

            // With no change lists, every change goes into one set of grouped tables. With change
            // lists, each list gets its own header line and its own tables, and all of them share
            // the same merge searcher.
            if (output.ChangeLists == null || output.ChangeLists.Count == 0)
            {
                PrintGroupedChangesTable(
                   output.StatusResult.Changes,
                   output.ChangesMergeSearcher,
                   printerParams,
                   notifier,
                   wkPath);
            }
            else
            {
                foreach (Changelist.ChangeList changeList in output.ChangeLists)
                {
                    PrintChangeListHeader.Print(
                        changeList,
                        notifier);

                    PrintGroupedChangesTable(
                        changeList.Changes,
                        output.ChangesMergeSearcher,
                        printerParams,
                        notifier,
                        wkPath);
                }
            }
        }

        static void PrintGroupedChangesTable(
            IList<ChangeInfo> changes,
            ChangesMergesSearcher mergesSearcher,
            WorkspaceStatusPrinterParams printerParams,
            ICmdNotifier notifier,
            string wkPath)
        {
            // Changes are split into printable groups. Empty groups are skipped, so they produce
            // no table and no separator.
            List<IPrintablePendingChangesGroup> listGroups =
                CreatePendingChangesGroupsFromListOfChanges.Create(changes);

            foreach (var printableGroup in listGroups)
            {
                if (printableGroup.IsEmpty())
                    continue;

                PrintPendingChangesInTableFormat.PrintTable(
                    printableGroup,
                    wkPath,
                    notifier,
                    printerParams,
                    mergesSearcher,
                    printableGroup.GetAllowedChangeTypesInThisGroup());

                // Each non-empty group becomes one table followed by an empty line.
                PrintSeparator.Print(notifier);
            }
        }

        WorkspaceStatusPrinterParams mPrinterParams;
        ICmdNotifier mNotifier;
        string mWkPath;
    }

    /// <summary>
    /// Prints the header lines. Head-only output takes priority over everything else. Otherwise
    /// NewHeader selects a single compact line, which needs both the status list and the
    /// configuration or prints nothing. The legacy layout prints one line per repository and then
    /// the configuration line, each only when its data is present.
    /// </summary>
    public static class PrintStatusHeader
    {
        public static void Print(
            WorkspaceStatusOutput output,
            WorkspaceStatusPrinterParams printerParams,
            ICmdNotifier notifier)
        {
            if (output.PrintHeadOnly)
            {
                PrintRepoHead(
                    output.HeadWorkspaceStatus,
                    printerParams.NewHeader,
                    notifier);

                return;
            }

            if (printerParams.NewHeader)
            {
                if (output.WorkspaceStatusList == null ||
                    output.WorkspaceConfiguration == null)
                    return;

                PrintNewWorkspaceStatus(
                    output.WorkspaceStatusList,
                    output.WorkspaceConfiguration,
                    output.HeadWorkspaceStatus,
                    notifier);

                return;
            }

            if (output.WorkspaceStatusList != null)
                PrintWorkspaceStatus(output.WorkspaceStatusList, notifier);

            if (output.WorkspaceConfiguration != null)
                PrintWorkspaceConfiguration(output.WorkspaceConfiguration, notifier);
        }

        static void PrintWorkspaceStatus(
            IList<WorkspaceStatus> list,
            ICmdNotifier notifier)
        {
            // Prefix and number are computed for every item. A changeset below -1 is shown as sh:
            // with its sign flipped, so -7 prints as sh:7 and 12 prints as cs:12.
            string strObjectPrefix = string.Empty;
            long ulObjectNumber = -1;

            foreach (WorkspaceStatus statusItem in list)
            {
                strObjectPrefix = GetObjectPrefix(statusItem.Changeset);
                ulObjectNumber = GetObjectNumber(statusItem.Changeset);

                string strServer = ResolveServer.ToDisplayString(statusItem.RepSpec.Server);

                // The first argument is the human text, such as cs:12@rep:name@repserver:server;
                // the remaining arguments are the machine prefix and the separate fields.
                notifier.NotifyRawMessage(
                    string.Format("{0}{1}@rep:{2}@repserver:{3}",
                    strObjectPrefix, ulObjectNumber, statusItem.RepSpec.Name,
                    strServer),
                    WorkspaceStatusConstants.STATUS_PREFIX, ulObjectNumber,
                    statusItem.RepSpec.Name, strServer);
            }
        }

        static void PrintNewWorkspaceStatus(
            IList<WorkspaceStatus> list,
            WorkspaceConfiguration configuration,
            WorkspaceStatus headStatus,
            ICmdNotifier notifier)
        {
            // The list must hold at least one entry and headStatus must be set, because both are
            // read without checks; only the first entry is used.
            WorkspaceStatus statusItem = list[0];

            string strHEAD = "head";

            // The label is just head when the workspace is on the head changeset, and head:N
            // otherwise. For example, a workspace on changeset 10 with head 14 gives head:14.
            if (headStatus.Changeset != statusItem.Changeset)
                strHEAD = string.Format("head:{0}", headStatus.Changeset);

            string strServer = ResolveServer.ToDisplayString(statusItem.RepSpec.Server);

            // For br:, the working object is printed without the prefix, followed in parentheses
            // by the changeset and the head label.
            if (configuration.SpecPrefix == "br:")
            {
                notifier.NotifyRawMessage(string.Format(
                    "{0}@{1}@{2} (cs:{3} - {4})",
                    configuration.WorkingObject,
                    statusItem.RepSpec.Name, strServer,
                    statusItem.Changeset, strHEAD),
                    WorkspaceStatusConstants.STATUS_PREFIX, configuration.WorkingObject,
                    statusItem.RepSpec.Name, strServer,
                    statusItem.Changeset);

                return;
            }

            // For cs:, only the head label appears in parentheses, with no separate changeset
            // number.
            if (configuration.SpecPrefix == "cs:")
            {
                notifier.NotifyRawMessage(string.Format(
                    "{0}{1}@{2}@{3} ({4})",
                    configuration.SpecPrefix, configuration.WorkingObject,
                    statusItem.RepSpec.Name, strServer, strHEAD),
                    WorkspaceStatusConstants.STATUS_PREFIX, configuration.SpecPrefix + configuration.WorkingObject,
                    statusItem.RepSpec.Name, strServer);

                return;
            }

            // For sh:, the line has no parentheses and no head label.
            if (configuration.SpecPrefix == "sh:")
            {
                notifier.NotifyRawMessage(string.Format(
                    "{0}{1}@{2}@{3}",
                    configuration.SpecPrefix, configuration.WorkingObject,
                    statusItem.RepSpec.Name, strServer),
                    WorkspaceStatusConstants.STATUS_PREFIX, configuration.SpecPrefix + configuration.WorkingObject,
                    statusItem.RepSpec.Name, strServer);

                return;
            }

            // Any other prefix stays in front of the working object, and both the changeset and
            // the head label are added.
            notifier.NotifyRawMessage(string.Format(
                "{0}{1}@{2}@{3} (cs:{4} - {5})",
                configuration.SpecPrefix, configuration.WorkingObject,
                statusItem.RepSpec.Name, strServer,
                statusItem.Changeset, strHEAD),
                WorkspaceStatusConstants.STATUS_PREFIX, configuration.SpecPrefix + configuration.WorkingObject,
                statusItem.RepSpec.Name, strServer, statusItem.Changeset);
        }

        /// <summary>
        /// Prints the head-only line. The new layout leaves out the rep: and repserver: tags that
        /// the legacy layout puts before the repository and the server.
        /// </summary>
        static void PrintRepoHead(
            WorkspaceStatus headStatus,
            bool bNewHeader,
            ICmdNotifier notifier)
        {
            string strObjectPrefix = GetObjectPrefix(headStatus.Changeset);
            long ulObjectNumber = GetObjectNumber(headStatus.Changeset);

            string strServer = ResolveServer.ToDisplayString(headStatus.RepSpec.Server);

            if (bNewHeader)
            {
                notifier.NotifyRawMessage(string.Format(
                    "{0}{1}@{2}@{3}",
                    strObjectPrefix, ulObjectNumber,
                    headStatus.RepSpec.Name, strServer),
                    WorkspaceStatusConstants.STATUS_PREFIX, strObjectPrefix + ulObjectNumber.ToString(),
                    headStatus.RepSpec.Name, strServer);

                return;
            }

            notifier.NotifyRawMessage(string.Format(
                "{0}{1}@{2}{3}@{4}{5}",
                strObjectPrefix, ulObjectNumber,
                HEAD_REPO_NAME_PREFIX, headStatus.RepSpec.Name,
                HEAD_REPO_SERVER_PREFIX, strServer),
                WorkspaceStatusConstants.STATUS_PREFIX, strObjectPrefix + ulObjectNumber.ToString(),
                HEAD_REPO_NAME_PREFIX + headStatus.RepSpec.Name,
                HEAD_REPO_SERVER_PREFIX + strServer);
        }

        static void PrintWorkspaceConfiguration(
            WorkspaceConfiguration configuration,
            ICmdNotifier notifier)
        {
            // Prints "type object@repository", using the display form of the selector repository;
            // no machine fields are sent with this line.
            notifier.NotifyRawMessage(
                string.Format("{0} {1}@{2}",
                    configuration.WorkingType,
                    configuration.WorkingObject,
                    GetSelectorRepositoryForDisplay
                        .FromSelectorName(configuration.Repository)));
        }

        /// <summary>
        /// Changesets of -1 and above are shown as cs:, so -1 itself prints as cs:-1. Anything
        /// lower gets sh:, and GetObjectNumber shows it negated.
        /// </summary>
        static string GetObjectPrefix(long changeset)
        {
            return changeset >= -1 ? "cs:" : "sh:";
        }

        static long GetObjectNumber(long changeset)
        {
            return changeset >= -1 ? changeset : -changeset;
        }

        const string HEAD_REPO_NAME_PREFIX = "rep:";
        const string HEAD_REPO_SERVER_PREFIX = "repserver:";
    }

    public static class PrintChangeListHeader
    {
        /// <summary>
        /// Builds "Changelist: name:description" for people and sends CHLIST with the name and
        /// description as machine fields.
        /// </summary>
        public static void Print(
            Changelist.ChangeList changelist,
            ICmdNotifier notifier)
        {
            string text =
                CHANGELIST_HEADER_PREFIX + changelist.ChangeListInfo.Name +
                CHANGELIST_HEADER_SEPARATOR + changelist.ChangeListInfo.Description;

            notifier.NotifyRawMessage(text,
                CHANGELIST_MACHINE_PREFIX,
                changelist.ChangeListInfo.Name,
                changelist.ChangeListInfo.Description);
        }

        const string CHANGELIST_HEADER_PREFIX = "Changelist: ";
        const string CHANGELIST_HEADER_SEPARATOR = ":";
        const string CHANGELIST_MACHINE_PREFIX = "CHLIST";
    }

    public static class PrintSeparator
    {
        public static void Print(
            ICmdNotifier notifier)
        {
            // An empty message serves as the blank line between blocks.
            notifier.NotifyRawMessage(string.Empty);
        }
    }

    public static class PrintPerformanceThresholdInformation
    {
        public static void Print(
            PerformanceThreshold.StatusThreshold perfThreshold,
            WorkspaceStatusResult statusResult,
            ICmdNotifier notifier)
        {
            // Picks the localized warning that matches the threshold and fills it with the advice
            // link for that case. Any threshold other than the two named ones gets the
            // changed-files warning.
            if (perfThreshold == PerformanceThreshold.StatusThreshold.TooManyPrivateFiles)
            {
                notifier.NotifyRawMessage(
                    string.Format(
                        BaseCommandsLocalization.GetString(
                            BaseCommandsLocalization.Name.StatusPerfWarningPrivates),
                        PerformanceAdviceLinks.GetLinkForStatusThreshold(
                            "TooManyPrivates")));
                return;
            }

            if (perfThreshold == PerformanceThreshold.StatusThreshold.TooMuchTimeFindingMoved)
            {
                notifier.NotifyRawMessage(
                    string.Format(
                        BaseCommandsLocalization.GetString(
                            BaseCommandsLocalization.Name.StatusPerfWarningMoved),
                        PerformanceAdviceLinks.GetLinkForStatusThreshold(
                            "TooMuchTimeFindingMoved")));
            }
            else
            {
                notifier.NotifyRawMessage(
                    string.Format(
                        BaseCommandsLocalization.GetString(
                            BaseCommandsLocalization.Name.StatusPerfWarningChanged),
                        PerformanceAdviceLinks.GetLinkForStatusThreshold(
                            "TooMuchTimeFindingChanged")));
            }
        }
    }
}
