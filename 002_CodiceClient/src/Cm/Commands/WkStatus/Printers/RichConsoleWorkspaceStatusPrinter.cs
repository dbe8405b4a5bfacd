/*
 * Prints the workspace status to the console in a fixed order: the status header, a separator when
 * status and changes are shown, the tree sections, and last any performance threshold advice
 * unless short format was requested. Pending merges, conflict-marker files and changes outside
 * changelists all hang from one root tree written after every section is added. When changelists
 * exist, each changelist's tree is written inside PrintChanges, so those trees reach the console
 * before the root tree with pending merges and conflict-marker files.
 */
using System.Collections.Generic;

using Spectre.Console;

using Codice.Client.BaseCommands;
using Codice.Client.BaseCommands.Changelist;
using Codice.Client.BaseCommands.WkStatus.Printers;
using Codice.Client.Commands;
using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Merge;

namespace Codice.Client.Cm.Commands.WkStatus.Printers
{
    /// <summary>
    /// Console printer that builds one Spectre.Console tree holding pending merges, conflict-marker
    /// files and grouped changes, and writes it in a single call. Changelist changes are written
    /// in their own tree right after each changelist header.
    /// </summary>
    internal class RichConsoleWorkspaceStatusPrinter : IWorkspaceStatusPrinter
    {
        /// <summary>
        /// Keeps the workspace path, printer options and notifier that every later print call uses.
        /// </summary>
        internal RichConsoleWorkspaceStatusPrinter(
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
            if (output.PrintStatusAndChanges)
                PrintSeparator.Print(mNotifier);

            // The root has an empty label; the sections added below it are its children.
            Tree root = new Tree("");

            PrintPendingMergeLinks(output.PendingMergeLinks, root);

            PrintConflictMarkersFiles(output.ConflictMarkersFiles, root);

            PrintChanges(
                output,
                mPrinterParams,
                mNotifier,
                root,
                mWkPath);

            // Renders every section added so far in one write; anything added to root after this
            // point would not be shown.
            AnsiConsole.Write(root);

            // Short format ends after the tree, so no threshold information is printed.
            if (mPrinterParams.IsShortOutputFormat)
                return;

            PerformanceThreshold.StatusThreshold threshold =
                PerformanceThreshold.GetPerformanceThresholdForStatus(
                    output.StatusResult);

            // Advice is printed only when the status result falls under a threshold other than Ok.
            if (threshold != PerformanceThreshold.StatusThreshold.Ok)
                PrintPerformanceThresholdInformation.Print(
                    threshold, output.StatusResult, mNotifier);
        }

        static void PrintChanges(
            WorkspaceStatusOutput output,
            WorkspaceStatusPrinterParams printerParams,
            ICmdNotifier notifier,
            Tree root,
            string wkPath)
        {
            // Without a status result or change list no changes section is added, but pending
            // merges and conflict markers already on root are still written.
            if (output.StatusResult == null || output.StatusResult.Changes == null)
                return;

            // With changelists, changes are printed only per changelist and the flat
            // StatusResult.Changes list is not printed.
            if (output.ChangeLists != null && output.ChangeLists.Count > 0)
            {
                foreach (ChangeList changeList in output.ChangeLists)
                {
                    PrintChangeListHeader.Print(changeList, notifier);

                    // Each changelist gets its own root so that its groups appear under its
                    // header, which the notifier has already printed.
                    Tree changeListRoot = new Tree("");

                    PrintGroupedChangesTable(
                        changeList.Changes,
                        output.ChangesMergeSearcher,
                        printerParams,
                        wkPath,
                        changeListRoot);

                    AnsiConsole.Write(changeListRoot);
                }

                return;
            }

            PrintGroupedChangesTable(
                output.StatusResult.Changes,
                output.ChangesMergeSearcher,
                printerParams,
                wkPath,
                root);
        }

        static void PrintGroupedChangesTable(
            IList<ChangeInfo> changes,
            ChangesMergesSearcher mergesSearcher,
            WorkspaceStatusPrinterParams printerParams,
            string wkPath,
            Tree root)
        {
            // Splits the changes into printable groups. Each group supplies its color,
            // description, column headers and the change types it accepts.
            List<IPrintablePendingChangesGroup> printableChGroupList =
                CreatePendingChangesGroupsFromListOfChanges.Create(
                    changes);

            foreach (IPrintablePendingChangesGroup printableChGroup in printableChGroupList)
            {
                if (printableChGroup.IsEmpty())
                    continue;

                List<StatusChangeInfo> statusChangeInfoList =
                    StatusChangeInfoFromChangeInfos.GetList(
                        wkPath,
                        printableChGroup.GetChanges(),
                        printerParams,
                        mergesSearcher,
                        printableChGroup.GetAllowedChangeTypesInThisGroup());

                // An empty converted list skips only this group; later groups are still printed.
                if (statusChangeInfoList.Count == 0)
                    continue;

                PrintPendingChangesInTableFormat.FormatColumn.FormatSizeStringsForTable(
                    statusChangeInfoList);

                PrintPendingChangesInTableFormat.FormatColumn.FormatDateStringsForTable(
                    statusChangeInfoList);

                // The label is Spectre markup of the form [color]description[/], built from the
                // group's console color and short description.
                TreeNode printGroup = root.AddNode($"[{printableChGroup.GetConsoleColor()}]" +
                    $"{printableChGroup.GetShortGroupDescription()}[/]");

                Table table = new Table().RoundedBorder();

                foreach (string header in printableChGroup.GetHeaders())
                {
                    table.AddColumn(header);
                }

                foreach (StatusChangeInfo chInfo in statusChangeInfoList)
                {
                    // Row cells must line up with the group's headers. Removed rows have three
                    // cells with no date, moved rows have four with similarity and the moved path,
                    // and every other group has type, size, last modified and path.
                    if (printableChGroup is RemovedGroup)
                    {
                        table.AddRow(
                            chInfo.TypeVerbose,
                            chInfo.PrintableSize,
                            Markup.Escape(chInfo.Path));
                        continue;
                    }

                    if (printableChGroup is MovedGroup)
                    {
                        table.AddRow(
                            chInfo.TypeVerbose,
                            chInfo.PrintableSize,
                            chInfo.Similarity,
                            Markup.Escape(chInfo.PrintableMovedPath));
                        continue;
                    }

                    // Paths are escaped because Spectre treats square brackets in cell text as
                    // markup.
                    table.AddRow(
                        chInfo.TypeVerbose,
                        chInfo.PrintableSize,
                        chInfo.PrintableLastModified,
                        Markup.Escape(chInfo.Path));
                }

                printGroup.AddNode(table);
            }
        }

        static void PrintConflictMarkersFiles(IList<string> conflictMarkersFiles, Tree root)
        {
            if (conflictMarkersFiles == null || conflictMarkersFiles.Count == 0)
                return;

            TreeNode printGroup = root.AddNode(
                BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.LocalChangesListLabel));

            Table table = new Table().RoundedBorder();

            // A single untitled column with hidden headers turns the table into a bordered list of
            // paths.
            table.AddColumn(string.Empty);
            table.HideHeaders();

            foreach (string filePath in conflictMarkersFiles)
                table.AddRow(Markup.Escape(filePath));

            printGroup.AddNode(table);
        }

        static void PrintPendingMergeLinks(
            IDictionary<MountPoint, IList<PendingMergeLink>> pendingMergeLinks,
            Tree root)
        {
            if (pendingMergeLinks == null || pendingMergeLinks.Count == 0)
                return;

            TreeNode printGroup = root.AddNode(
                BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.TitlePendingMergesStatus));

            Table table = new Table().RoundedBorder();

            table.AddColumn(string.Empty);
            table.HideHeaders();

            // Links from every mount point go into one table, and each text is built with its own
            // mount's repository spec.
            foreach (var pair in pendingMergeLinks)
            {
                foreach (PendingMergeLink pendingMergeLink in pair.Value)
                {
                    table.AddRow(Markup.Escape(PendingMergeLinkPrinter.GetText(pair.Key.RepSpec, pendingMergeLink)));
                }
            }

            printGroup.AddNode(table);
        }

        /// <summary>
        /// Set once by the constructor and only read afterwards.
        /// </summary>
        string mWkPath;
        ICmdNotifier mNotifier;
        WorkspaceStatusPrinterParams mPrinterParams;
    }
}
