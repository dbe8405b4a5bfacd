/*
 * Contains three helpers for the update command. NotifyUpdate reports an update's result messages,
 * UpdateFlagsReader rejects conflicting options and turns the rest into an UpdateFlags mask, and
 * UpdateProgressBuilder renders one console progress line from an UpdateNotifier's status. The
 * progress builder keeps static state between calls: the length of the last line for padding, the
 * spinner position, and a bar buffer. Each progress line is cut to the console width and padded to
 * cover the previous one.
 */
using System;
using System.Linq;

using Codice.Client.BaseCommands;
using Codice.Client.Commands;
using Codice.Client.Common;
using System.Text;
using Codice.CM.Common;
using Codice.Utils;

namespace Codice.Client.Cm.Commands
{
    internal static class NotifyUpdate
    {
        internal static void Result(ICmdNotifier notifier, IUpdateResult result)
        {
            // Messages are sorted by descending severity value. Every message goes through
            // NotifyError, warnings included, with a label from GetSeverityLocalizationName.
            foreach (var line in result.GetMessages().OrderByDescending(line => line.Severity))
            {
                var severityString = BaseCommandsLocalization.GetString(
                    GetSeverityLocalizationName(line.Severity));

                var message = BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.ErrorUpdateSingle,
                    severityString, line.ItemPath, line.Message);

                notifier.NotifyError(message);
            }
        }

        static BaseCommandsLocalization.Name GetSeverityLocalizationName(ReportSeverity severity)
        {
            // Any severity at or below Warning is labelled as a warning; anything above it is
            // labelled as an error.
            return severity <= ReportSeverity.Warning
                ? BaseCommandsLocalization.Name.Warning
                : BaseCommandsLocalization.Name.Error;
        }
    }

    internal static class UpdateFlagsReader
    {
        internal static UpdateFlags GetUpdateFlagsFromArguments(CommandLineArguments cla)
        {
            // Conflicts throw CmClientException before any flag is built, so a bad combination
            // never produces a partial mask.
            CheckUpdateModeRestrictions(cla);

            UpdateFlags beFlags = UpdateFlags.None;

            if (cla["--verbose"] != null)
                beFlags |= UpdateFlags.ShowVerboseMessages;

            if (cla["--silent"] != null)
                beFlags |= UpdateFlags.Silent;

            // --xml maps to the same Silent flag as --silent; no separate XML flag is set here.
            if (cla["--xml"] != null)
                beFlags |= UpdateFlags.Silent;

            if (cla["--stats"] != null)
                beFlags |= UpdateFlags.NotifyStatistics;

            if (cla["--recursewk"] != null)
                beFlags |= UpdateFlags.RecurseWkOnBranchExisting;

            if (cla["--machinereadable"] != null)
                beFlags |= UpdateFlags.MachineReadableMessages;

            if (cla["--override"] != null)
                beFlags |= UpdateFlags.Override;

            if (cla["--cloaked"] != null)
                beFlags |= UpdateFlags.ProcessCloakedObjects;

            if (cla["--fast"] != null)
                beFlags |= UpdateFlags.DontUpdateRevInfo;

            if (cla["--skipchangedcheck"] != null)
                beFlags |= UpdateFlags.SkipCheckChangedIsDeclaredByAnyPath;

            return beFlags;
        }

        /// <summary>
        /// --recursewk cannot be combined with --fast, --last or --changeset. Only the first
        /// conflicting pair found is reported.
        /// </summary>
        static void CheckUpdateModeRestrictions(CommandLineArguments cla)
        {
            if (cla["--fast"] != null && cla["--recursewk"] != null)
                throw new CmClientException("INCOMPATIBLE_CMD_OPTIONS", "--fast, --recursewk");

            if (cla["--last"] != null && cla["--recursewk"] != null)
                throw new CmClientException("INCOMPATIBLE_CMD_OPTIONS", "--last, --recursewk");

            if (cla["--changeset"] != null && cla["--recursewk"] != null)
                throw new CmClientException("INCOMPATIBLE_CMD_OPTIONS", "--changeset, --recursewk");
        }
    }

    internal static class UpdateProgressBuilder
    {
        internal static string GetProgress(
            string wkPath,
            UpdateNotifier updateNotifier)
        {
            UpdateOperationStatus status = updateNotifier.GetUpdateStatus();

            // With a total size of zero no ratio can be computed, so the plain notification text
            // is returned instead of a bar.
            if (status.TotalSize == 0)
                return GetNonProgressMessage(updateNotifier);

            // Example: with wkPath "/wk", "Downloading /wk/src/a.c" becomes "Downloading
            // /src/a.c". Only the first occurrence is removed, and the comparison follows the
            // platform's path rules.
            string notification = RemoveWkPathFromMessage(
                wkPath, updateNotifier.GetNotificationMessage());

            string totalProgress = GetTotalProgresMessage(status);
            double totalProgressRatio = CalculateTotalProgressRatio(status.UpdatedSize, status.TotalSize);
            char spinner = GetSpinner();

            int maxConsoleWidth = ConsoleUtils.GetMaxConsoleWidth(2);

            string finalProgressMessage = string.Format("{0} {1} {2} {3}  {4} - {5}",
                spinner,
                GetFormattedStatusString(status),
                BuildProgressBar(totalProgressRatio),
                GetPercentageString(totalProgressRatio),
                totalProgress,
                notification);

            // The trailing notification is dropped when the full line is wider than the console or
            // the update has finished. The spinner, status, bar, percentage and totals are kept.
            if (finalProgressMessage.Length > maxConsoleWidth || IsFinished(status))
            {
                finalProgressMessage = string.Format("{0} {1} {2} {3}  {4}",
                    spinner,
                    GetFormattedStatusString(status),
                    BuildProgressBar(totalProgressRatio),
                    GetPercentageString(totalProgressRatio),
                    totalProgress);
            }

            // Padding comes before truncation, so the padded line still never exceeds
            // maxConsoleWidth. The length stored below drives the padding on the next call.
            finalProgressMessage = AddPaddingToCoverPreviousLine(
                maxConsoleWidth, finalProgressMessage);

            if (finalProgressMessage.Length > maxConsoleWidth)
                finalProgressMessage = finalProgressMessage.Substring(0, maxConsoleWidth);

            mLastLineLength = finalProgressMessage.Length;

            return finalProgressMessage;
        }

        static string GetNonProgressMessage(UpdateNotifier updateNotifier)
        {
            string result = updateNotifier.GetNotificationMessage();

            // A null or empty notification is returned unchanged. Afterwards the notifier is given
            // an empty message.
            if (!string.IsNullOrEmpty(result))
                result += Environment.NewLine;

            updateNotifier.NotifyMessage(string.Empty);
            return result;
        }

        static bool IsFinished(UpdateOperationStatus status)
        {
            return status.UpdatedSize >= status.TotalSize;
        }

        static string GetFormattedStatusString(UpdateOperationStatus status)
        {
            // The status is padded to 14 characters so the bar starts at the same column whatever
            // status text is shown.
            return string.Format("{0,-14}", GetStatusString(status));
        }

        static string GetStatusString(UpdateOperationStatus status)
        {
            if (status.IsCalculating)
                return BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.ProgressStatusTotalCalculating);

            if (IsFinished(status))
                return BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.ProgressStatusTotalFinished);

            return BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.ProgressStatusTotalRunning);
        }

        static string GetPercentageString(double progress)
        {
            // Truncates instead of rounding: 0.256 shows " 25%", and the 0.01 floor shows "  1%".
            return string.Format("{0,3}%", (int)(progress * 100));
        }

        static string RemoveWkPathFromMessage(string wkPath, string notification)
        {
            if (notification == null)
                return string.Empty;

            int wkPathIndex = notification.IndexOf(wkPath, PathHelper.GetPathComparison());

            if (wkPathIndex < 0)
                return notification;

            return notification.Substring(0, wkPathIndex) + notification.Substring(
                wkPathIndex + wkPath.Length);
        }

        static string GetTotalProgresMessage(UpdateOperationStatus status)
        {
            if (status.IsCalculating)
                return string.Empty;

            SizeConverter.EnumUnitSize unitSize = SizeConverter.GetSuitableUnit(status.TotalSize);

            string updatedSize = SizeConverter.ConvertToSizeString_NoUnit(status.UpdatedSize, unitSize);
            string totalSize = SizeConverter.ConvertToSizeString_NoUnit(status.TotalSize, unitSize);
            string updateUnit = SizeConverter.GetUnitString(unitSize);

            // Example: a total size string "1.50" and 120 total files give the format "{0,4}/{1}
            // {2} - {3,3}/{4} {5}". The updated size and file count are right-aligned to the width
            // of their totals, so the line does not shift as they grow. The singular postfix is
            // used when the total is 0 or 1.
            int totalFilesChars = status.TotalFiles.ToString().Length;

            string messagePostfix = BaseCommandsLocalization.GetString(
                status.TotalFiles > 1 ? BaseCommandsLocalization.Name.ProgressMessagePostfixPlural
                    : BaseCommandsLocalization.Name.ProgressMessagePostfixSingular);

            var formatter = new StringBuilder();
            formatter.Append("{0,");
            formatter.Append(totalSize.Length);
            formatter.Append("}/{1} {2} - {3,");
            formatter.Append(totalFilesChars);
            formatter.Append("}/{4} {5}");

            return string.Format(
                formatter.ToString(),
                updatedSize,
                totalSize,
                updateUnit,
                status.UpdatedFiles,
                status.TotalFiles,
                messagePostfix);
        }

        static double CalculateTotalProgressRatio(long upload, long totalSize)
        {
            // Never returns less than 0.01. For example, 5 of 2048 bytes (about 0.0024) reports
            // 0.01, and 512 of 2048 reports 0.25.
            if (totalSize == 0)
                return 0.01;

            double ratio = (double)upload / totalSize;

            if (ratio < 0.01)
                ratio = 0.01;

            return ratio;
        }

        static string BuildProgressBar(double progress)
        {
            // The clamp keeps the fill count within the 20 cells between the brackets when the
            // ratio exceeds 1.
            progress = Math.Clamp(progress, 0, 1);

            int charsToFill = mProgressBar.Length - 2;
            int progressChar = (int)Math.Floor(charsToFill * progress);

            // Example: a ratio of 0.37 gives floor(20 * 0.37) = 7, so cells 1 to 7 become '#'.
            // Only dots are replaced in the shared buffer, so cells filled on earlier calls stay
            // filled.
            mProgressBar.Replace('.','#', 1, progressChar);

            return mProgressBar.ToString();
        }

        static char GetSpinner()
        {
            // The shared counter advances on every call, cycling through - \ | / so the character
            // changes with each redraw.
            return mProgressChars[mProgressRule++ % mProgressChars.Length];
        }

        static string AddPaddingToCoverPreviousLine(int consoleWidth, string message)
        {
            // Example: the previous line had 70 characters, this one has 60 and the width is 80.
            // Ten spaces are appended so that the rest of the longer previous line is overwritten.
            if (message.Length >= mLastLineLength)
                return message;

            int maxLastLineLength = Math.Min(mLastLineLength, consoleWidth);
            int count = maxLastLineLength - message.Length;

            if (count <= 0)
                return message;

            return message + new string(' ', count);
        }

        /// <summary>
        /// The length of the last returned line. The next call uses it to pad a shorter line.
        /// </summary>
        static int mLastLineLength = 0;
        readonly static char[] mProgressChars = new char[] { '-', '\\', '|', '/' };
        static int mProgressRule = 0;
        static StringBuilder mProgressBar = new StringBuilder("[....................]");
    }
}
