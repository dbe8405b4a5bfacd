/*
 * Prints workspace status through an ICmdNotifier, either in a legacy text layout or in a
 * machine-readable layout. PrintOutput writes the header, a separator when status and changes are
 * both printed, and then the changes. In machine-readable mode it then lists conflict-marker
 * files; otherwise, unless short format is on, it adds performance information when the status
 * result crosses a threshold. Changes are printed per changelist when changelists exist, and
 * otherwise as one flat list. Human-readable changes are grouped by change type and handed to
 * PrintPendingChangesInLegacyFormat, while short format prints bare paths.
 */
using System;
using System.Collections.Generic;

using Codice.Client.BaseCommands;
using Codice.Client.BaseCommands.Changelist;
using Codice.Client.BaseCommands.WkStatus.Printers;
using Codice.Client.Commands;
using Codice.CM.Common;

namespace Codice.Client.Cm.Commands.WkStatus.Printers
{
    internal class LegacyFormatWorkspaceStatusPrinter : IWorkspaceStatusPrinter
    {
        WorkspaceStatusPrinterParams mPrinterParams;
        ICmdNotifier mNotifier;
        string mWkPath;

        internal LegacyFormatWorkspaceStatusPrinter(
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
            PrintStatusHeader.Print(output, mPrinterParams, mNotifier);

            if(output.PrintStatusAndChanges)
                PrintSeparator.Print(mNotifier);

            PrintChanges(output, mNotifier, mPrinterParams, mWkPath);

            // Machine-readable output ends after the conflict-marker lines, so none of the
            // human-oriented performance text gets mixed into output meant for parsing.
            if (mPrinterParams.IsMachineReadable)
            {
                PrintMachineReadableConflictMarkersFiles(
                    output.ConflictMarkersFiles, mNotifier);

                return;
            }

            // Short format also leaves out the performance information.
            if (mPrinterParams.IsShortOutputFormat)
                return;

            PerformanceThreshold.StatusThreshold statusThreshold =
                PerformanceThreshold.GetPerformanceThresholdForStatus(output.StatusResult);

            // Nothing is printed when the threshold is Ok.
            if (statusThreshold != PerformanceThreshold.StatusThreshold.Ok)
                PrintPerformanceThresholdInformation.Print(
                    statusThreshold, output.StatusResult, mNotifier);
        }

        static void PrintMachineReadableConflictMarkersFiles(
            IList<string> conflictMarkersFiles, ICmdNotifier notifier)
        {
            if (conflictMarkersFiles == null || conflictMarkersFiles.Count == 0)
                return;

            foreach (string path in conflictMarkersFiles)
            {
                // Each file becomes its own raw message, tagged "CONFLICT_MARKERS" and followed by
                // the path.
                notifier.NotifyRawMessage(
                    string.Empty,
                    "CONFLICT_MARKERS",
                    path);
            }
        }

        static void PrintChanges(
            WorkspaceStatusOutput output,
            ICmdNotifier notifier,
            WorkspaceStatusPrinterParams printerParams,
            string wkPath)
        {
            // Without a status result or a change collection, no changes are printed at all,
            // including any changelist output.
            if (output.StatusResult == null || output.StatusResult.Changes == null)
                return;

            if (printerParams.IsMachineReadable)
            {
                // When changelists exist, only their changes are printed, each changelist after
                // its header line; StatusResult.Changes is printed directly only when there are no
                // changelists.
                if (output.ChangeLists != null && 
                    output.ChangeLists.Count > 0)
                {
                    foreach(ChangeList changeList in output.ChangeLists)
                    {
                        PrintChangeListHeader.Print(changeList, notifier);

                        PrintMachineReadableChanges(
                            changeList.Changes, output.ChangesMergeSearcher,
                            notifier, printerParams.IncludeRevId);
                    }

                    return;
                }

                PrintMachineReadableChanges(
                    output.StatusResult.Changes,
                    output.ChangesMergeSearcher,
                    notifier,
                    printerParams.IncludeRevId);

                return;
            }

            if (output.ChangeLists == null || output.ChangeLists.Count == 0)
            {
                PrintHumanReadableChangesInLegacyFormat(
                    output.StatusResult.Changes,
                    output.ChangesMergeSearcher, printerParams,
                    notifier, wkPath);
                return;
            }

            foreach (ChangeList changeList in output.ChangeLists)
            {
                // Short format skips changelist headers, so paths from different changelists
                // follow one another with no separation.
                if (!printerParams.IsShortOutputFormat)
                {
                    PrintLegacyChangeListHeader(changeList.ChangeListInfo, notifier);
                }

                PrintHumanReadableChangesInLegacyFormat(
                  changeList.Changes, output.ChangesMergeSearcher, printerParams,
                  notifier, wkPath);
            }
        }

        static void PrintGroupedChangesInLegacyFormat(
            IList<ChangeInfo> changes,
            ChangesMergesSearcher mergesSearcher,
            WorkspaceStatusPrinterParams printerParams,
            ICmdNotifier notifier,
            string wkPath)
        {
            List<IPrintablePendingChangesGroup> printableGroups =
                CreatePendingChangesGroupsFromListOfChanges.Create(changes);

            foreach (IPrintablePendingChangesGroup printableGroup in printableGroups)
            {
                // Empty groups are skipped, so no group description is printed without changes
                // under it.
                if (printableGroup.IsEmpty())
                    continue;

                PrintPendingChangesInLegacyFormat.Print(
                    printableGroup,
                    wkPath, notifier, printerParams,
                    mergesSearcher, printableGroup.GetAllowedChangeTypesInThisGroup());
            }
        }

        static void PrintLegacyChangeListHeader(ChangeListInfo clistInfo, ICmdNotifier notifier)
        {
            // A changelist without info gets no header line, but its changes are still printed by
            // the caller.
            if (clistInfo == null)
                return;

          notifier.NotifyMessage("Changelist: " + GetChangeListHeader(clistInfo));
        }

        static string GetChangeListHeader(ChangeListInfo clistInfo)
        {
            // For example, name "fixes" with description "ui" gives "fixes (ui)", and an empty
            // description gives just "fixes".
            string description = String.IsNullOrEmpty(clistInfo.Description) ?
                string.Empty : " (" + clistInfo.Description + ")";

            return clistInfo.Name + description;
        }

        static void PrintHumanReadableChangesInLegacyFormat(
            IList<ChangeInfo> changes,
            ChangesMergesSearcher mergesSearcher,
            WorkspaceStatusPrinterParams printerParams,
            ICmdNotifier notifier,
            string wkPath)
        {
            // Short format bypasses grouping entirely, so changes appear in their incoming order.
            if (printerParams.IsShortOutputFormat)
            {
                // legacy short format doesn't have any header nor
                // symbol and only includes the paths with no change types

                PrintPathsOnly(changes, notifier);
                return;
            }

            PrintGroupedChangesInLegacyFormat(
                changes, mergesSearcher, printerParams, notifier, wkPath);
        }

        static void PrintMachineReadableChanges(
            IList<ChangeInfo> changes,
            ChangesMergesSearcher mergesSearcher,
            ICmdNotifier notifier,
            bool includeRevId)
        {
            foreach (ChangeInfo change in changes)
            {
                notifier.NotifyRawMessage(
                    string.Empty, GetRawFieldForChange(
                        change, mergesSearcher, includeRevId));
            }
        }

        /// <summary>
        /// Builds the fields of one machine-readable line: the short type string, then the
        /// similarity and old path for moved changes only, then the path, the directory flag, the
        /// optional revision id and, when a searcher exists, the merges field. The similarity uses
        /// the "0.##%" format, so 0.875 becomes "87.5%" and 1 becomes "100%".
        /// </summary>
        static object[] GetRawFieldForChange(
            ChangeInfo change,
            ChangesMergesSearcher mergesSearcher,
            bool includeRevId)
        {
            List<object> rawMessage = new List<object>();

            rawMessage.Add(WorkspaceStatusConstants.GetShortTypesStr(change.ChangeTypes));

            if (change.ChangeTypes.ContainsAny(ChangeTypes.LocallyMoved | ChangeTypes.Moved))
            {
                // These two extra fields appear only for moved changes, so the number of
                // fields varies from line to line.
                rawMessage.Add(change.SimilarityPerUnit.ToString("0.##%"));
                rawMessage.Add(change.OldPath);
            }

            rawMessage.Add(change.Path);
            rawMessage.Add(change.IsDirectory);

            if (includeRevId)
                rawMessage.Add(GetRevisionId(change));

            // Without a searcher, the merges field is left out entirely rather than printed as
            // NO_MERGES, so the field count also depends on whether a searcher was supplied.
            if (mergesSearcher == null)
                return rawMessage.ToArray();

            rawMessage.Add(GetMergesInfo(change, mergesSearcher));
            return rawMessage.ToArray();
        }

        /// <summary>
        /// A Replaced change reports the id of the replaced revision when that revision is known,
        /// otherwise the current revision's id, and -1 when neither is available.
        /// </summary>
        static long GetRevisionId(ChangeInfo change)
        {
            if (change.ChangeTypes.ContainsAny(ChangeTypes.Replaced) &&
                change.ReplacedRevInfo != null)
                return change.ReplacedRevInfo.Id;

            if (change.RevInfo != null)
                return change.RevInfo.Id;

            return -1;
        }

        static string GetMergesInfo(ChangeInfo change, ChangesMergesSearcher mergesSearcher)
        {
            if (mergesSearcher == null)
                return "NO_MERGES";

            string[] mergesInfo = mergesSearcher.GetChangeMergesInfo(change);

            if (mergesInfo == null || mergesInfo.Length == 0)
                return "NO_MERGES";

            // Several merges are joined without spaces, for example {"a", "b"} gives "a+b".
            return string.Join("+", mergesInfo);
        }

        static void PrintPathsOnly(IList<ChangeInfo> changes, ICmdNotifier notifier)
        {
            foreach (ChangeInfo change in changes)
            {
                notifier.NotifyMessage(change.Path);
            }
        }
    }
}
