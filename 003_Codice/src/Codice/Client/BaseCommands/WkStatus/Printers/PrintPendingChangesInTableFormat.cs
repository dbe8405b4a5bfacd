/*
 * Prints one group of pending changes as an aligned text table through a notifier. PrintTable
 * converts the group's changes into StatusChangeInfo rows and realigns the numbers in the size and
 * date texts with FormatColumn. FormatRow then builds one composite format string whose column
 * widths fit the longest header or value in each column. That string formats the header and every
 * row, so the values passed for each row must line up with the group's headers.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Codice.Client.Commands;
using Codice.CM.Common;
using Codice.CM.Common.Checkin.Partial;

namespace Codice.Client.BaseCommands.WkStatus.Printers
{
    public static class PrintPendingChangesInTableFormat
    {
        internal static void PrintTable(IPrintablePendingChangesGroup printableGroup,
            string wkPath,
            ICmdNotifier notifier,
            WorkspaceStatusPrinterParams printerParams,
            ChangesMergesSearcher mergesSearcher,
            ChangeTypes groupAllowedTypes)
        {
            IList<StatusChangeInfo> statusInfos = StatusChangeInfoFromChangeInfos.GetList(
                wkPath,
                printableGroup.GetChanges(),
                printerParams,
                mergesSearcher,
                groupAllowedTypes);

            // For a group with no rows nothing is printed at all, not even the title.
            if (statusInfos.Count == 0)
                return;

            // The padding is applied before the row format is built, so the column widths measure
            // the padded texts.
            FormatColumn.FormatSizeStringsForTable(statusInfos);
            FormatColumn.FormatDateStringsForTable(statusInfos);

            // Only the group title is colored; the color is reset before the header and rows are
            // written.
            Console.ForegroundColor = printableGroup.GetConsoleColor();
            notifier.NotifyRawMessage(printableGroup.GetShortGroupDescription());
            Console.ResetColor();

            string headerTemplate = FormatRow.GetRowStringFormat(
                printableGroup.GetHeaders(),
                statusInfos,
                printableGroup.GetFieldLengths());
            // The header goes through the same template as the rows, so both share column widths.
            // A blank line then separates the header from the rows.
            notifier.NotifyRawMessage(string.Format(headerTemplate, printableGroup.GetHeaders()));
            notifier.NotifyRawMessage(string.Empty);

            foreach (StatusChangeInfo statusChangeInfo in statusInfos)
            {
                PrintChangesTableRow(printableGroup, notifier, headerTemplate, statusChangeInfo);
            }
        }

        static void PrintChangesTableRow(IPrintablePendingChangesGroup printableGroup,
            ICmdNotifier notifier,
            string format,
            StatusChangeInfo statusChangeInfo)
        {
            // The value list depends on the group type. Removed rows pass three values. Moved rows
            // pass the similarity and the old-to-new path in place of the date and path. Each list
            // must supply at least as many values as the template has placeholders, or
            // string.Format throws.
            if (printableGroup is RemovedGroup)
                notifier.NotifyRawMessage(string.Format(
                    format,
                    statusChangeInfo.TypeVerbose,
                    statusChangeInfo.PrintableSize,
                    statusChangeInfo.Path));
            else if (printableGroup is MovedGroup)
                notifier.NotifyRawMessage(string.Format(
                    format,
                    statusChangeInfo.TypeVerbose,
                    statusChangeInfo.PrintableSize,
                    statusChangeInfo.Similarity,
                    statusChangeInfo.PrintableMovedPath));
            else
                notifier.NotifyRawMessage(string.Format(
                    format,
                    statusChangeInfo.TypeVerbose,
                    statusChangeInfo.PrintableSize,
                    statusChangeInfo.PrintableLastModified,
                    statusChangeInfo.Path));
        }

        public static class FormatRow
        {
            /// <summary>
            /// Builds a composite format with one left-aligned column per header. Each column is as
            /// wide as the longer of its header and the widest value its delegate reports across
            /// all rows. Example: headers of length 6 and 4, with longest values of 8 and 3, give "
            /// {0,-8}    {1,-4}    ". That is a four-space indent plus four spaces after each
            /// column.
            /// </summary>
            public static string GetRowStringFormat(
                IList<string> headers,
                IList<StatusChangeInfo> statusChangeInfos,
                IList<StatusChangeInfo.GetFieldLength> fieldLengths)
            {
                // columnLengths is sized from the headers but indexed by delegate position, so the
                // two lists must pair up one to one.
                CmAssert.AssertAreEqual(
                    headers.Count,
                    fieldLengths.Count,
                    "Invalid header or field count");

                List<int> columnLengths = new List<int>();

                foreach (string header in headers)
                {
                    columnLengths.Add(header.Length);
                }

                foreach (StatusChangeInfo statusChangeInfo in statusChangeInfos)
                {
                    int fieldIndex = 0;

                    foreach (StatusChangeInfo.GetFieldLength getFieldLength in fieldLengths)
                    {
                        int fieldLength = getFieldLength(statusChangeInfo);

                        if (fieldLength > columnLengths[fieldIndex])
                            columnLengths[fieldIndex] = fieldLength;

                        fieldIndex++;
                    }
                }

                StringBuilder sb = new StringBuilder();

                sb.Append("    ");

                int columnIndex = 0;

                foreach (int columnLength in columnLengths)
                {
                    sb.AppendFormat(
                        "{{{0},-{1}}}    ",
                        columnIndex++,
                        columnLength);
                }

                return sb.ToString();
            }
        }

        public static class FormatColumn
        {
            /// <summary>
            /// Rewrites every PrintableSize in place so the ends of the numbers line up across
            /// rows. FormatDateStringsForTable does the same for PrintableLastModified.
            /// </summary>
            public static void FormatSizeStringsForTable(
                IList<StatusChangeInfo> statusChangeInfos)
            {
                int startIndex;
                int maxEndIndex;

                GetMaxNumberStartAndEnd(
                    statusChangeInfos,
                    delegate(StatusChangeInfo change) { return change.PrintableSize; },
                    out startIndex,
                    out maxEndIndex);

                foreach (StatusChangeInfo statusChangeInfo in statusChangeInfos)
                {
                    statusChangeInfo.PrintableSize = GetFormattedString(
                        statusChangeInfo.PrintableSize,
                        startIndex,
                        maxEndIndex);
                }
            }

            public static void FormatDateStringsForTable(
                IList<StatusChangeInfo> statusChangeInfos)
            {
                int startIndex;
                int maxEndIndex;

                GetMaxNumberStartAndEnd(
                    statusChangeInfos,
                    delegate(StatusChangeInfo change) { return change.PrintableLastModified; },
                    out startIndex,
                    out maxEndIndex);

                foreach (StatusChangeInfo statusChangeInfo in statusChangeInfos)
                {
                    statusChangeInfo.PrintableLastModified = GetFormattedString(
                        statusChangeInfo.PrintableLastModified,
                        startIndex,
                        maxEndIndex);
                }
            }

            /// <summary>
            /// startIndex is the first digit, and endIndex is the first space after it. With no
            /// digit both are -1. A number with no space after it gives endIndex -1.
            /// </summary>
            static void GetNumberStartAndEnd(string input, out int startIndex, out int endIndex)
            {
                startIndex = input.IndexOfAny(c_NumbersStr.ToCharArray());

                if (startIndex < 0)
                {
                    endIndex = -1;
                    return;
                }

                endIndex = input.IndexOf(' ', startIndex);
            }

            /// <summary>
            /// Scans the trimmed, non-empty values and keeps the largest number start and the
            /// largest number end. Both stay -1 when no value contains a digit.
            /// </summary>
            static void GetMaxNumberStartAndEnd(
                IList<StatusChangeInfo> statusChangeInfos,
                StatusChangeInfo.GetField Field,
                out int startIndex, out int maxEndIndex)
            {
                startIndex = -1;
                maxEndIndex = -1;

                foreach (StatusChangeInfo change in statusChangeInfos)
                {
                    if (string.IsNullOrEmpty(Field(change)))
                        continue;

                    int currentStartIndex;
                    int currentEndIndex;

                    GetNumberStartAndEnd(Field(change).Trim(), out currentStartIndex, out currentEndIndex);

                    if (currentStartIndex > startIndex)
                        startIndex = currentStartIndex;

                    if (currentEndIndex > maxEndIndex)
                        maxEndIndex = currentEndIndex;
                }
            }

            /// <summary>
            /// Inserts spaces just before the number so that its end lands at maxEndIndex. Example:
            /// for "12 KB" and "1.5 MB" the ends are 2 and 3, so "12 KB" gets one space and becomes
            /// " 12 KB". Values with no digit, or with no space after the number, come back trimmed
            /// but unpadded.
            /// </summary>
            static string GetFormattedString(
                string field,
                int maxStartIndex,
                int maxEndIndex)
            {
                if (string.IsNullOrEmpty(field))
                    return field;

                field = field.Trim();

                int startIndex;
                int endIndex;

                GetNumberStartAndEnd(
                    field,
                    out startIndex,
                    out endIndex);

                if (startIndex == -1 || endIndex == -1)
                    return field;

                // The doubled braces survive this first Format as literal braces. A gap of 1
                // therefore yields "{0}{1,-1}{2}", which pads an empty middle argument to that
                // width.
                string valueTemplate = string.Format("{{0}}{{1,-{0}}}{{2}}",
                    maxEndIndex - endIndex);

                // TrimEnd removes trailing spaces only. The inserted padding sits before the
                // number, so it is kept.
                return string.Format(valueTemplate,
                    field.Substring(0, startIndex),
                    string.Empty,
                    field.Substring(startIndex, field.Length - startIndex)).TrimEnd();
            }

            const string c_NumbersStr = "0123456789";
        }
    }
}
