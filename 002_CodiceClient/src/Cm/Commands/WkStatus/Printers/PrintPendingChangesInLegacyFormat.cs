/*
 * Writes one group of pending changes as text lines. When legacy headers are enabled, the group
 * description comes first and a blank line follows the group. Each change is converted by
 * StatusChangeInfoFromChangeInfos; changes in a MovedGroup use the moved converter and a layout
 * with a similarity percentage, while all others use the type, path and merges layout.
 */
using Codice.Client.BaseCommands;
using Codice.Client.BaseCommands.WkStatus.Printers;
using Codice.Client.Commands;
using Codice.CM.Common;

namespace Codice.Client.Cm.Commands.WkStatus.Printers
{
    internal static class PrintPendingChangesInLegacyFormat
    {
        internal static void Print(
            IPrintablePendingChangesGroup printableGroup,
            string wkPath, ICmdNotifier notifier,
            WorkspaceStatusPrinterParams printerParams,
            ChangesMergesSearcher mergesSearcher,
            ChangeTypes groupAllowedTypes)
        {
            // With no notifier there is nowhere to write, so nothing is printed.
            if (notifier == null)
                return;

            PrintChangesTextInLegacyFormat(printableGroup, wkPath, notifier,
                printerParams, mergesSearcher, groupAllowedTypes);
        }

        static void PrintChangesTextInLegacyFormat(
            IPrintablePendingChangesGroup printableGroup,
            string wkPath, ICmdNotifier notifier,
            WorkspaceStatusPrinterParams printerParams,
            ChangesMergesSearcher mergesSeacher,
            ChangeTypes groupAllowedTypes)
        {
            if (printerParams.HasToPrintHeadersInLegacyFormat)
                notifier.NotifyMessage(printableGroup.GetGroupDescription());

            foreach (ChangeInfo change in printableGroup.GetChanges())
            {
                // The check is made on the group, not on the change, so every change in a moved
                // group uses the moved layout whatever its own types are.
                if (printableGroup is MovedGroup)
                {
                    PrintMovedChange(change, notifier, wkPath, printerParams,
                        mergesSeacher, groupAllowedTypes);
                    continue;
                }

                PrintChange(change, notifier, wkPath, printerParams,
                        mergesSeacher, groupAllowedTypes);
            }

            // The blank line separates this group from the next group's description.
            if (printerParams.HasToPrintHeadersInLegacyFormat)
                notifier.NotifyMessage(string.Empty);
        }

        static void PrintChange(
            ChangeInfo change,
            ICmdNotifier notifier,
            string wkPath,
            WorkspaceStatusPrinterParams printerParams,
            ChangesMergesSearcher mergesSeacher,
            ChangeTypes groupAllowedTypes)
        {
            StatusChangeInfo statusChangeInfo =
                StatusChangeInfoFromChangeInfos.GetOne(change, wkPath, printerParams, mergesSeacher, groupAllowedTypes);

            // Each line starts with a space and has the type and path separated by a space;
            // MergesInfo follows the path directly, with no separator added here.
            notifier.NotifyMessage(
                string.Format(" {0} {1}{2}",
                    statusChangeInfo.Type, statusChangeInfo.Path, statusChangeInfo.MergesInfo));
        }

        static void PrintMovedChange(
            ChangeInfo change,
            ICmdNotifier notifier,
            string wkPath,
            WorkspaceStatusPrinterParams printerParams,
            ChangesMergesSearcher mergesSeacher,
            ChangeTypes groupAllowedTypes)
        {
            StatusChangeInfo statusChangeInfo =
                StatusChangeInfoFromChangeInfos.GetOneForMoved(change, wkPath, printerParams, mergesSeacher, groupAllowedTypes);

            // "{1:0%}" shows similarity as a whole percentage, for example 0.934 gives "93%",
            // unlike the "0.##%" used in machine-readable output.
            notifier.NotifyMessage(
                string.Format(" {0} {1:0%} {2}",
                    statusChangeInfo.Type,
                    statusChangeInfo.SimilarityPerUnit,
                    statusChangeInfo.PrintableMovedPath));
        }
    }
}
