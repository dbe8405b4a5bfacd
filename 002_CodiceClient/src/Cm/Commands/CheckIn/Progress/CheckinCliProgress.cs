/*
 * Builds the single console line that reports checkin progress, for both full checkins
 * (CheckinStatus) and partial checkins (CheckinProgress). With redirected output it returns plain
 * text. Otherwise it renders a spinner, the status, transferred/total sizes, a bracketed bar and,
 * when the block holds one file, that file's name and size. It then pads the line to cover a
 * longer previous line and cuts it to the console width. The instance keeps the spinner position
 * and the last line length between calls, so the same instance must be reused for every line of
 * one run. Partial-checkin instances also carry the renderer and workspace path that the
 * redirected partial output needs.
 */
using System;
using System.IO;
using System.Text;

using static Codice.Client.BaseCommands.BuildProgressSpeedAndRemainingTime;
using Codice.Client.BaseCommands.CheckIn.Progress;
using Codice.Client.Commands;
using Codice.Client.Commands.CheckIn;
using Codice.Client.Common;
using Codice.Client.GameUI.Checkin;
using Codice.Utils;

using CheckinStatus = Codice.Client.Commands.CheckIn.CheckinStatus;
using EnumCheckinStatus = Codice.Client.Commands.CheckIn.EnumCheckinStatus;

namespace Codice.Client.Cm.Commands.CheckIn.Progress
{
    internal class CheckinCliProgress
    {
        internal static CheckinCliProgress BuildForCheckin()
        {
            return new CheckinCliProgress();
        }

        internal static CheckinCliProgress BuildForPartialCheckin(
            CheckinUploadProgressRender progressRenderer,
            string workspacePath)
        {
            return new CheckinCliProgress(progressRenderer, workspacePath);
        }

        /// <summary>
        /// Redirected output gets plain text with no spinner, padding or width limit.
        /// </summary>
        internal string GetCheckinProgress(CheckinStatus status, bool bIsOutputRedirected)
        {
            return bIsOutputRedirected ?
                GetSimpleCheckinProgress(status) :
                GetSpinningCheckinProgress(status);
        }

        /// <summary>
        /// The redirected branch uses the renderer and workspace path, and only
        /// BuildForPartialCheckin sets those.
        /// </summary>
        internal string GetPartialCheckinProgress(
            CheckinProgress progress,
            ProgressData progressState,
            bool bIsOutputRedirected)
        {
            return bIsOutputRedirected ?
                GetSimplePartialCheckinProgress(progress, progressState) :
                GetSpinningPartialCheckinProgress(progress);
        }

        string GetSpinningCheckinProgress(CheckinStatus status)
        {
            // The usable width is obtained with a margin of COLUMN_MARGIN columns. Every later
            // step sizes, pads and truncates against this same value.
            int maxConsoleWidth = ConsoleUtils.GetMaxConsoleWidth(COLUMN_MARGIN);

            StringBuilder statusOutput = new StringBuilder();

            FillStatus(statusOutput, status.StatusString);

            // Sizes and the bar appear only once the status reaches WaitingForUpload or a later
            // enum value, so this check depends on the enum's declaration order.
            if (status.Status >= EnumCheckinStatus.WaitingForUpload)
            {
                FillCheckinUploadProgress(
                    status.TransferredSize,
                    status.TotalSize,
                    status.CurrentCheckinBlock,
                    isPartial: false,
                    maxConsoleWidth,
                    statusOutput);
            }

            // Padding is added before truncation, so the returned line never exceeds the width.
            // Its length is then stored so the next call knows how much to overwrite.
            CleanPreviousLongerLine(maxConsoleWidth, statusOutput);

            string result = AdjustToMaximumLen(maxConsoleWidth, statusOutput);

            mLastLineLength = result.Length;

            return result;
        }

        string GetSpinningPartialCheckinProgress(CheckinProgress progress)
        {
            int maxConsoleWidth = ConsoleUtils.GetMaxConsoleWidth(COLUMN_MARGIN);

            StringBuilder statusOutput = new StringBuilder();

            FillStatus(statusOutput, progress.GetStatusStringForCheckin());

            FillCheckinUploadProgress(
                progress.UploadedSize,
                progress.SizeToUpload,
                progress.CurrentCheckinBlock,
                isPartial: true,
                maxConsoleWidth,
                statusOutput);

            CleanPreviousLongerLine(maxConsoleWidth, statusOutput);

            string result = AdjustToMaximumLen(maxConsoleWidth, statusOutput);

            mLastLineLength = result.Length;

            return result;
        }

        void FillStatus(StringBuilder statusOutput, string statusString)
        {
            // The spinner index advances once per rendered line and cycles through the four
            // characters. For example, with a counter of 5 the index is 5 % 4 = 1, which gives
            // '\'.
            statusOutput.Append(SPINNER_CHARS[mProgressRule++ % 4]);
            statusOutput.Append(" ");

            // An empty status leaves only the spinner and one space before the sizes.
            if (String.IsNullOrEmpty(statusString))
                return;

            statusOutput.Append(statusString);
            statusOutput.Append(" ");
        }

        string GetSimpleCheckinProgress(CheckinStatus status)
        {
            string result = status.StatusString;

            // The plain output adds sizes only while the status is exactly WaitingForUpload. The
            // spinning version uses >= instead.
            if (status.Status == EnumCheckinStatus.WaitingForUpload)
            {
                result += " " + string.Format("{0}/{1}",
                    SizeConverter.ConvertToSizeString(status.TransferredSize),
                    SizeConverter.ConvertToSizeString(status.TotalSize));
            }

            return result;
        }

        string GetSimplePartialCheckinProgress(
            CheckinProgress progress,
            ProgressData progressState)
        {
            // Both pieces of this partial line are formatted by the renderer. The current block's
            // file information is shown relative to the workspace path.
            string currentCheckinBlock = mRenderer.GetCurrentFileInfo(
                progress.CurrentCheckinBlock, mWkPath);

            string result = mRenderer.GetUploadSize(
                progress.UploadedSize, progress.SizeToUpload, progressState);

            return string.Format("{0} - {1}",
                currentCheckinBlock,
                result);
        }

        void FillCheckinUploadProgress(
            long transferredSize, long totalSize,
            CurrentUploadBlock currentCheckinBlock,
            bool isPartial,
            int maxConsoleWidth,
            StringBuilder statusOutput)
        {
            statusOutput.AppendFormat("{0}/{1} ",
                SizeConverter.ConvertToSizeString(transferredSize),
                SizeConverter.ConvertToSizeString(totalSize));

            // The bar gets three quarters of the width left after the text written so far, capped
            // at 40. For example, a width of 75 with 15 characters used gives 60 * 3 / 4 = 45,
            // which is capped to 40.
            int progressBarSize = (maxConsoleWidth - statusOutput.Length) * 3 / 4;

            if (progressBarSize > MAX_PROGRESS_BAR_SIZE)
                progressBarSize = MAX_PROGRESS_BAR_SIZE;

            if (totalSize == 0)
            { // avoid a divide by 0!
                // With nothing to transfer, a full checkin shows 100 % and a partial checkin shows
                // 0 %.
                int percentage = isPartial ? PARTIAL_CI_DEFAULT_PERCENTAGE : CI_DEFAULT_PERCENTAGE;
                statusOutput.Append(GetProgressBar(progressBarSize, percentage));
                return;
            }

            // The ratio is computed in floating point and truncated. For example, 512 bytes of
            // 2048 gives 25.
            statusOutput.Append(GetProgressBar(progressBarSize, (int)(transferredSize * 100f / totalSize)));

            // File detail is added only when the current block holds exactly one file, and only if
            // it fits strictly within the width.
            if (currentCheckinBlock.FileCount != 1)
                return;

            string bigFile = GetBigFileDetail(currentCheckinBlock);

            if (statusOutput.Length + bigFile.Length < maxConsoleWidth)
                statusOutput.Append(bigFile);
        }

        void CleanPreviousLongerLine(
            int maxConsoleWidth,
            StringBuilder statusOutput)
        {
            // Padding is needed only when the new line is shorter than the previous one. The old
            // length is first capped to the width. For example, a previous length of 90, a width
            // of 80 and a new length of 50 give 30 spaces.
            if (statusOutput.Length >= mLastLineLength)
                return;

            if (maxConsoleWidth < mLastLineLength)
                mLastLineLength = maxConsoleWidth;

            int diffLen = mLastLineLength - statusOutput.Length;

            if (diffLen > 0)
                statusOutput.Append(new string(' ', diffLen));
        }

        static string GetBigFileDetail(CurrentUploadBlock block)
        {
            return " " + Path.GetFileName(block.Path) +
                " " + string.Format("({0})",
                      SizeConverter.ConvertToSizeString(block.FileSize));
        }

        static string AdjustToMaximumLen(
            int maxConsoleWidth, StringBuilder statusOutput)
        {
            string result = statusOutput.ToString();
            if (statusOutput.Length > maxConsoleWidth)
                result = result.Substring(0, maxConsoleWidth);

            return result;
        }

        static string GetProgressBar(int width, int percent)
        {
            // The percentage is clamped to 0–100. Eight columns are reserved for "[", "] " and the
            // widest label "100 %". If fewer than 2 cells remain, only the percentage text is
            // returned. For example, a width of 40 leaves 32 cells, and 25 % draws 8 '#' and 24
            // '-'.
            if (percent < 0)
                percent = 0;
            if (percent > 100)
                percent = 100;

            int progressSize = width - 8;

            if (progressSize < 2)
                return percent.ToString() + " %";

            int percentSizeStart = (int)(progressSize * percent / (float)100);

            string progress = new string('#', percentSizeStart);

            string rest = new string('-',
                Math.Max(0, progressSize - percentSizeStart));

            return "[" + progress + rest + "] " + percent.ToString() + " %";
        }

        CheckinCliProgress()
        {
        }

        CheckinCliProgress(
            CheckinUploadProgressRender renderer,
            string wkPath)
        {
            mRenderer = renderer;
            mWkPath = wkPath;
        }

        /// <summary>
        /// mLastLineLength starts at 0, so the first spinning line is never padded.
        /// </summary>
        int mProgressRule = 0;
        int mLastLineLength = 0;

        readonly CheckinUploadProgressRender mRenderer;
        readonly string mWkPath;

        static readonly char[] SPINNER_CHARS = new[] { '-', '\\', '|', '/' };
        const int COLUMN_MARGIN = 5;
        const int MAX_PROGRESS_BAR_SIZE = 40;
        /// <summary>
        /// These are the percentages shown when the total size is 0, for a full checkin and a
        /// partial checkin respectively.
        /// </summary>
        const int CI_DEFAULT_PERCENTAGE = 100;
        const int PARTIAL_CI_DEFAULT_PERCENTAGE = 0;
    }
}
