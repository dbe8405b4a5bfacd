/*
 * Turns successive ReplicationStatus snapshots into a text block with one overall bar and caption,
 * plus one bar for each of three stages: fetching metadata, pushing metadata and introducing data.
 * BuildPrintableStatus sends each status to Finish if it counts as finished, and otherwise routes
 * it by stage index to the fetch, push or data handler. Each handler writes captions and fractions
 * into the shared PrintableStatus. Bars only move forward, because the Update helpers ignore lower
 * values, and stages before the current one are forced to full. StatusToString then renders that
 * state into fixed-width lines.
 */
using Codice.CM.Common;
using Codice.CM.Common.Replication;

using Codice.Client.Common;

namespace Codice.Client.BaseCommands.Replication
{
    /// <summary>
    /// Translates the replication progress info to a
    /// visual progress bar.
    /// </summary>
    public class ReplicationProgressBuilder
    {
        /// <summary>
        /// Holds the rendered progress text and the number of lines it spans. The message for a
        /// null status is empty with zero lines.
        /// </summary>
        public class ProgressMessage
        {
            public string Message;
            public int LineCount;
        }

        /// This method is called when a replication is finished to set the progress status to the
        /// final value.
        void Finish(ReplicationStatus status)
        {
            // Sets the final caption for a finished status. A null status leaves everything
            // unchanged.
            if (status == null)
                return;

            switch (status.Status)
            {
                // Abandoned and Error runs keep their bars where they stopped, so the output shows
                // how far they got.
                case EnumReplicationStatus.OperationAbandoned:
                    mPrintableStatus.mOverallCaption = BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.FinishedNotOk);
                    break;
                case EnumReplicationStatus.OperationFinished:
                    // Only a successful finish fills every stage and the overall bar to 100%.
                    FillAllStages();
                    mPrintableStatus.mOverallProgress = 1;
                    mPrintableStatus.mOverallCaption = BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.FinishedOk);
                    break;
                case EnumReplicationStatus.Error:
                    mPrintableStatus.mOverallCaption = BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.FinishedWithErrors);
                    break;
                // Any other finished status is shown by its enum name inside the localized format
                // string.
                default:
                    mPrintableStatus.mOverallCaption = string.Format(
                        BaseCommandsLocalization.GetString(
                            BaseCommandsLocalization.Name.FinishedStatus),
                        status.Status.ToString());
                    break;
            }
        }

        void FillAllStages()
        {
            FillStagesUpTo(mPrintableStatus.mStages.Length);
        }

        /// <summary>
        /// Marks each stage whose index is below targetIndex as complete. For example, targetIndex
        /// 2 fills fetch and push but leaves data alone. The bound check keeps an oversized target
        /// from indexing past the three stages.
        /// </summary>
        void FillStagesUpTo(int targetIndex)
        {
            for (int i = 0; i < targetIndex; i++)
            {
                if (i < mPrintableStatus.mStages.Length)
                {
                    mPrintableStatus.mStages[i].mProgress = 1;
                }
            }
        }

        /// <summary>
        /// The push stage maps onto 0.2–0.38 of the overall bar, just past the fetch share that
        /// ends at 0.18, when CalculateProgress yields a 0–1 fraction. For example, 0.5 gives 0.2 +
        /// 0.09 = 0.29.
        /// </summary>
        void SetPushProgress(
            ReplicationStatus status)
        {
            mPrintableStatus.mOverallCaption = GetLocalizedCaption(
                status.Status,
                status.Progress.ToString() + "%");

            double replProgress = ReplicationProgress.CalculateProgress(
                status.Status,
                EnumReplicationStatus.OperationStartingPush,
                EnumReplicationStatus.PushingFinished);

            UpdateOverallProgress(0.2 + 0.18 * replProgress);

            // For PushingChildren only the caption and overall bar move. The push stage bar keeps
            // its last value.
            if (status.Status == EnumReplicationStatus.PushingChildren)
                return;

            int totalStatus = 17;

            // The stage bar is the status's position among seventeen equal steps, plus its own
            // percentage within one step. For example, a status whose numeric value is 25 with
            // Progress 40 gives (5 + 0.4) / 17 ≈ 0.32.
            int currentStatus = (int)status.Status - 20;

            double stageIncreaseRatio = 1.0 / totalStatus;
            double currentStageProgress = stageIncreaseRatio * (currentStatus + 0.01 * status.Progress);

            UpdateStageProgress(1, currentStageProgress);
        }

        /// <summary>
        /// Handles the data stage. Progress is read as a percentage and clamped to 0–1, so 150
        /// counts as 1 and -5 as 0.
        /// </summary>
        void SetDataProgress(
            ReplicationStatus status)
        {
            double replProgress = 0.01 * status.Progress;

            if (replProgress < 0)
                replProgress = 0;

            if (replProgress > 1)
                replProgress = 1;

            if (status.Status == EnumReplicationStatus.IntroducingData)
            {
                // Data introduction takes 0.4–0.9 of the overall bar. For example, Progress 60
                // gives overall 0.7 and stage 0.6.
                UpdateOverallProgress(0.4 + 0.5 * replProgress);
                UpdateStageProgress(2, replProgress);

                // The caption shows written and total bytes only when detailed figures are
                // available; otherwise it is the bare localized status.
                if (ReplicationProgress.DetailedDataProgressAvailable(status))
                {
                    long bytes = ReplicationProgress.GetDataBytesWritten(status.Info);
                    long totalBytes = ReplicationProgress.GetDataBytesTotal(status.Info);

                    mPrintableStatus.mOverallCaption = GetLocalizedCaption(
                        EnumReplicationStatus.IntroducingData,
                        GetDataProgressString(bytes, totalBytes));
                }
                else
                {
                    mPrintableStatus.mOverallCaption = GetLocalizedCaption(EnumReplicationStatus.IntroducingData);
                }
            }
            else
            {
                // Any other status in the data stage is shown as committing, with the data stage
                // full and overall fixed at 0.9. The last 0.1 is filled only by a successful
                // Finish.
                mPrintableStatus.mOverallCaption = BaseCommandsLocalization.GetString(
                            BaseCommandsLocalization.Name.Committing);

                UpdateOverallProgress(0.9);
                UpdateStageProgress(2, 1);
            }
        }

        /// <summary>
        /// Picks the unit from the total so both numbers share it, each with two decimals, giving
        /// for example "1.50 / 3.00" followed by the unit string.
        /// </summary>
        static string GetDataProgressString(long bytes, long totalBytes)
        {
            SizeConverter.EnumUnitSize suitableUnit = SizeConverter.GetSuitableUnit(totalBytes);

            return string.Format(
                "{0} / {1} {2}",
                SizeConverter.ConvertToSizeString_NoUnit(bytes,
                    suitableUnit,
                    "{0:#0.00}"),
                SizeConverter.ConvertToSizeString_NoUnit(totalBytes,
                    suitableUnit,
                    "{0:#0.00}"),
                SizeConverter.GetUnitString(suitableUnit));
        }

        /// <summary>
        /// The fetch stage fills 0–0.18 of the overall bar, and its own stage bar with the unscaled
        /// fraction.
        /// </summary>
        void SetFetchProgress(
            ReplicationStatus status)
        {
            //Percentage that represents the full fetch operation progress
            double replProgress = ReplicationProgress.CalculateProgress(
                status.Status,
                EnumReplicationStatus.OperationStartingFetch,
                EnumReplicationStatus.FetchingFinished);

            string caption = null;
            // FetchingFinished reuses Progress. Up to 100 it is a percentage. Above 100 it is
            // shown as a size: written bytes against a total when detailed figures exist,
            // otherwise Progress alone as a size string.
            if (status.Status == EnumReplicationStatus.FetchingFinished)
            {
                if (status.Progress > 100)
                {
                    //Sometimes the percentage wasn't set
                    if (ReplicationProgress.DetailedFetchProgressAvailable(status))
                    {
                        long bytes = ReplicationProgress.GetFetchBytesWritten(status);
                        long totalBytes = ReplicationProgress.GetFetchBytesTotal(status);

                        caption = GetLocalizedCaption(
                            EnumReplicationStatus.FetchingFinished,
                            GetDataProgressString(bytes, totalBytes));
                    }
                    else
                    {
                        caption = GetLocalizedCaption(
                            EnumReplicationStatus.FetchingFinished,
                            SizeConverter.ConvertToSizeString(status.Progress));
                    }
                }
                else
                {
                    caption = GetLocalizedCaption(
                        status.Status,
                        string.Format("{0}%", status.Progress));
                }
            }

            // Every other fetch status shows Progress as a bare number without a unit.
            if (caption == null)
                caption = GetLocalizedCaption(status.Status, status.Progress.ToString());

            mPrintableStatus.mOverallCaption = caption;

            UpdateOverallProgress(0.18 * replProgress);
            UpdateStageProgress(0, replProgress);
        }

        /// <summary>
        /// Raises the overall fraction only. A lower value from a later status is ignored, so the
        /// bar never moves back.
        /// </summary>
        void UpdateOverallProgress(double newProgress)
        {
            if (newProgress > mPrintableStatus.mOverallProgress)
                mPrintableStatus.mOverallProgress = newProgress;
        }

        /// <summary>
        /// Applies the same forward-only rule per stage. stage must be 0, 1 or 2, the indexes of
        /// mStages.
        /// </summary>
        void UpdateStageProgress(int stage, double newProgress)
        {
            if (newProgress > mPrintableStatus.mStages[stage].mProgress)
                mPrintableStatus.mStages[stage].mProgress = newProgress;
        }

        /// <summary>
        /// Lays out the overall bar at full width, then the spinner, a space and the caption
        /// left-aligned in the remaining 62 columns. Then each stage caption is padded to 32
        /// columns and followed by a 32-column bar. With the three stages built in the constructor,
        /// the count is always 5 lines.
        /// </summary>
        ProgressMessage StatusToString()
        {
            int lineCount = 0;
            // Overall progress
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append(BuildProgressBar(mPrintableStatus.mOverallProgress, OUTPUT_WIDTH));
            sb.AppendLine();
            lineCount++;

            sb.AppendFormat("{0} {1,-" + (OUTPUT_WIDTH - 2).ToString() + "}",
                GetSpinner(), mPrintableStatus.mOverallCaption);
            sb.AppendLine();
            lineCount++;

            // Stages
            foreach (PrintableStatus.Stage stage in mPrintableStatus.mStages)
            {
                sb.AppendFormat("{0,-" + (STAGE_CAPTION_WIDTH).ToString() + "}{1}",
                    stage.mCaption,
                    BuildProgressBar(stage.mProgress, 32));
                sb.AppendLine();
                lineCount++;
            }

            return new ProgressMessage() { Message = sb.ToString(), LineCount = lineCount };
        }

        /// <summary>
        /// Clamps progress to 0–1 and reserves two columns for the brackets, so the result is
        /// exactly length characters. For example, 0.5 with length 32 gives 15 '#' and 15 '.'
        /// between brackets. Because of Floor, 0.999 still leaves one '.'.
        /// </summary>
        static string BuildProgressBar(double progress, int length)
        {
            if (progress < 0)
                progress = 0;

            if (progress > 1)
                progress = 1;

            int barLength = length - 2;

            int numChars = (int)System.Math.Floor(barLength * progress);

            return string.Format("[{0}{1}]",
                new string('#', numChars),
                new string('.', barLength - numChars));
        }

        /// <summary>
        /// Spinner frames. The static counter is shared by every builder, so each rendered message
        /// from any instance advances it one frame.
        /// </summary>
        static char[] mProgressChars = { '-', '\\', '|', '/' };
        static int mProgressRule = 0;
        static char GetSpinner()
        {
            return mProgressChars[mProgressRule++ % mProgressChars.Length];
        }

        #region Localization

        /// <summary>
        /// Maps a status to its localization key. Any status without a case, including
        /// OperationFinished and Error, gets the UnknownError key.
        /// </summary>
        static BaseCommandsLocalization.Name GetMessageKey(EnumReplicationStatus statusEnum)
        {
            switch (statusEnum)
            {
                case EnumReplicationStatus.OperationStartingFetch:
                    return BaseCommandsLocalization.Name.OperationStartingFetch;

                case EnumReplicationStatus.CalculatingInitialChangeset:
                    return BaseCommandsLocalization.Name.CalculatingInitialChangeset;

                case EnumReplicationStatus.FetchingACLs:
                    return BaseCommandsLocalization.Name.FetchingAcls;

                case EnumReplicationStatus.FetchingAttributes:
                    return BaseCommandsLocalization.Name.FetchingAttributes;

                case EnumReplicationStatus.FetchingBranches:
                    return BaseCommandsLocalization.Name.FetchingBranches;

                case EnumReplicationStatus.FetchingChangeSets:
                    return BaseCommandsLocalization.Name.FetchingChangesets;

                case EnumReplicationStatus.FetchingChildren:
                    return BaseCommandsLocalization.Name.FetchingChildren;

                case EnumReplicationStatus.FetchingFinished:
                    return BaseCommandsLocalization.Name.FetchingFinished;

                case EnumReplicationStatus.FetchingItems:
                    return BaseCommandsLocalization.Name.FetchingItems;

                case EnumReplicationStatus.FetchingLabels:
                    return BaseCommandsLocalization.Name.FetchingLabels;

                case EnumReplicationStatus.FetchingLinks:
                    return BaseCommandsLocalization.Name.FetchingLinks;

                case EnumReplicationStatus.FetchingMoveRealizations:
                    return BaseCommandsLocalization.Name.FetchingMoveRealizations;

                case EnumReplicationStatus.FetchingReferences:
                    return BaseCommandsLocalization.Name.FetchingReferences;

                case EnumReplicationStatus.FetchingReviews:
                    return BaseCommandsLocalization.Name.FetchingReviews;

                case EnumReplicationStatus.FetchingRevisions:
                    return BaseCommandsLocalization.Name.FetchingRevisions;

                case EnumReplicationStatus.FetchingSEIDs:
                    return BaseCommandsLocalization.Name.FetchingSeids;

                case EnumReplicationStatus.OperationStartingPush:
                    return BaseCommandsLocalization.Name.OperationStartingPush;

                case EnumReplicationStatus.ReconcilingObjects:
                    return BaseCommandsLocalization.Name.ReconcilingObjects;

                case EnumReplicationStatus.PushingReferences:
                    return BaseCommandsLocalization.Name.PushingReferences;

                case EnumReplicationStatus.ReconcilingACLs:
                    return BaseCommandsLocalization.Name.ReconcilingAcls;

                case EnumReplicationStatus.PushingBranches:
                    return BaseCommandsLocalization.Name.PushingBranches;

                case EnumReplicationStatus.PushingItems:
                    return BaseCommandsLocalization.Name.PushingItems;

                case EnumReplicationStatus.PushingLinks:
                    return BaseCommandsLocalization.Name.PushingLinks;

                case EnumReplicationStatus.PushingLabels:
                    return BaseCommandsLocalization.Name.PushingLabels;

                case EnumReplicationStatus.PushingAttributes:
                    return BaseCommandsLocalization.Name.PushingAttributes;

                case EnumReplicationStatus.ProcessingBranches:
                    return BaseCommandsLocalization.Name.ProcessingBranches;

                case EnumReplicationStatus.PushingChangeSets:
                    return BaseCommandsLocalization.Name.PushingChangesets;

                case EnumReplicationStatus.PushingRevisions:
                    return BaseCommandsLocalization.Name.PushingRevisions;

                case EnumReplicationStatus.PushingMoveRealizations:
                    return BaseCommandsLocalization.Name.PushingMoveRealizations;

                case EnumReplicationStatus.PushingChildren:
                    return BaseCommandsLocalization.Name.PushingChildren;

                case EnumReplicationStatus.PushingACLs:
                    return BaseCommandsLocalization.Name.PushingAcls;

                case EnumReplicationStatus.PushingFinished:
                    return BaseCommandsLocalization.Name.PushingFinished;

                case EnumReplicationStatus.IntroducingData:
                    return BaseCommandsLocalization.Name.IntroducingData;

                case EnumReplicationStatus.DataWritten:
                    return BaseCommandsLocalization.Name.DataWritten;

                case EnumReplicationStatus.OperationAbandoned:
                    return BaseCommandsLocalization.Name.OperationAbandoned;

                default:
                    return BaseCommandsLocalization.Name.UnknownError;
            }
        }

        public static string GetLocalizedCaption(EnumReplicationStatus status)
        {
            return BaseCommandsLocalization.GetString(GetMessageKey(status));
        }

        /// <summary>
        /// Left-aligns the localized text in 30 columns and right-aligns the parenthesised
        /// parameter in 32. Together these fill the 62 columns StatusToString reserves after the
        /// spinner. Longer text is not cut and makes the line wider.
        /// </summary>
        static string GetLocalizedCaption(
            EnumReplicationStatus status,
            string parameter)
        {
            return string.Format(
                "{0,-" + (CAPTION_WIDTH).ToString() + "}{1," + (OUTPUT_WIDTH - CAPTION_WIDTH - 2).ToString() + "}",
                BaseCommandsLocalization.GetString(GetMessageKey(status)),
                "(" + parameter + ")");
        }

        #endregion

        /// <summary>
        /// Mutable render state shared by the builder's methods: the overall caption and fraction,
        /// plus one captioned fraction per stage.
        /// </summary>
        class PrintableStatus
        {
            internal string mOverallCaption;

            internal double mOverallProgress;

            internal Stage[] mStages;

            internal class Stage
            {
                internal Stage(string caption)
                {
                    mCaption = caption;
                }

                internal string mCaption;
                internal double mProgress;
            }
        }

        PrintableStatus mPrintableStatus;

        /// <summary>
        /// Overall bar width. Captions are sized against it minus two, for the spinner and the
        /// space after it.
        /// </summary>
        const int OUTPUT_WIDTH = 64;
        const int CAPTION_WIDTH = 30;
        const int STAGE_CAPTION_WIDTH = 32;

        /// <summary>
        /// The stage order fixed here is the index order the handlers use: 0 fetch, 1 push, 2 data.
        /// </summary>
        public ReplicationProgressBuilder()
        {
            // Initialize status from replication process action list
            mPrintableStatus = new PrintableStatus();

            mPrintableStatus.mStages = new PrintableStatus.Stage[3];
            mPrintableStatus.mStages[0] = new PrintableStatus.Stage(
                BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.FetchingMetadata));
            mPrintableStatus.mStages[1] = new PrintableStatus.Stage(
                BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.PushingMetadata));
            mPrintableStatus.mStages[2] = new PrintableStatus.Stage(
                BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.IntroducingData));
        }

        /// <summary>
        /// Builds a detailed replication progress message with an overall
        /// progress bar and one progress bar per stage.
        /// </summary>
        /// <param name="status">The replication status to report.</param>
        public ProgressMessage GetProgress(ReplicationStatus status)
        {
            // If status has not been set yet just return an empty message
            if (status == null)
                return new ProgressMessage() { Message = string.Empty, LineCount = 0 };

            // Build progress info from replication status
            BuildPrintableStatus(status);

            return StatusToString();
        }

        /// <summary>
        /// Finished statuses skip the stage logic entirely, and a stage index of -1 leaves the
        /// previous state untouched.
        /// </summary>
        void BuildPrintableStatus(ReplicationStatus status)
        {
            // Calculate overall replication progress
            if (ReplicationProgress.IsFinished(status.Status))
            {
                Finish(status);
                return;
            }

            int stageIndex = ReplicationProgress.GetStageIndex(status.Status);

            if (stageIndex == -1)
                return;

            // Completes every earlier stage first, so the first data status fills fetch and push
            // even if their last reported values were lower.
            FillStagesUpTo(stageIndex);

            if (stageIndex == 0)
            {
                SetFetchProgress(status);
                return;
            }

            if (stageIndex == 1)
            {
                SetPushProgress(status);
                return;
            }

            SetDataProgress(status);
        }
    }
}
