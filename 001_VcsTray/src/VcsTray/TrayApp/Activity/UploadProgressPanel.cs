/*
 * Shows upload progress for one workspace sync. The layout is a header with an upload image and a
 * "workspace@organization" label, then a status line, a total progress bar with a size summary,
 * and a second bar with text for the block being uploaded. A CheckinUploadProgressRender,
 * configured once with English message templates, turns the upload numbers into text and decides
 * whether the per-block bar is shown. On each call, Refresh reads the checkin progress, advances
 * the current upload block, and then updates every control.
 */
using System;
using System.IO;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

using AppUiFramework;

using PlasticGui;
using PlasticGui.WorkspaceWindow;

using Codice.Client.BaseCommands.CheckIn.Progress;
using Codice.Client.GameUI.Checkin;

using Codice.LogWrapper;

namespace VcsTray.TrayApp.Activity
{
    internal class UploadProgressPanel : StackPanel
    {
        internal UploadProgressPanel()
        {
            // Created once and reused by every Refresh; the strings containing {0} and {1} are
            // format templates, the plain words are not.
            mProgressRender = new CheckinUploadProgressRender(
                "Syncing",
                "uploading {0} blocks in parallel",
                "Uploading {0} files",
                "Uploading file {0} ({1}) to the cloud drive",
                "of",
                "remaining");

            BuildComponents();
        }

        internal void Refresh(string organizationName, string wkPath, CloudDrive.SyncStatus.UploadStatus uploadStatus)
        {
            // With no checkin progress there is nothing to show, so the controls keep their
            // previous values. The header check stops Refresh from running before BuildComponents
            // has created the controls.
            if (uploadStatus.CheckinProgress == null)
                return;

            if (mTotalProgressHeader == null)
                return;

            mWorkspaceAtOrgLabel.Text = Path.GetFileName(wkPath) + "@" + organizationName;

            // The header first gets the generic status text and loses any old tooltip; further
            // down, a non-empty description of the current file replaces both.
            mTotalProgressHeader.Text = GetStatusString(uploadStatus.CheckinProgress.Status);
            ToolTip.SetTip(mTotalProgressHeader, null);

            // Read once so that both renderer calls taking a time use the same moment.
            int currentTime = Environment.TickCount;

            mTotalProgressField.Text = mProgressRender.GetUploadSize(
                uploadStatus.CheckinProgress.UploadedSize,
                uploadStatus.CheckinProgress.SizeToUpload,
                uploadStatus.ProgressData);

            mTotalProgressBar.Value = GetProgressBarPercent.ForTransfer(
                uploadStatus.CheckinProgress.UploadedSize,
                uploadStatus.CheckinProgress.SizeToUpload);

            // Anything outside 0–100 is replaced by 1, so a computed 150 or -5 both show as 1
            // percent.
            if (!IsValidValue(mTotalProgressBar.Value))
                mTotalProgressBar.Value = 1;

            // Called before CurrentCheckinBlock is read below, so the block checks and texts use
            // the block this call updates.
            uploadStatus.CheckinOperation.UpdateCurrentUploadBlock();

            // The renderer decides from the totals, the current block and the captured time
            // whether the per-block bar and text are shown.
            bool bShowCurrentBlockProgress = mProgressRender.NeedShowCurrentBlockForUploadProgress(
                uploadStatus.CheckinProgress.UploadedSize,
                uploadStatus.CheckinProgress.SizeToUpload,
                uploadStatus.CheckinProgress.CurrentCheckinBlock,
                currentTime);

            string currentUploadInfo = mProgressRender.GetCurrentFileInfo(
                   uploadStatus.CheckinProgress.CurrentCheckinBlock,
                   wkPath);

            // An empty result leaves the status text from GetStatusString in place.
            if (!string.IsNullOrEmpty(currentUploadInfo))
            {
                mTotalProgressHeader.Text = currentUploadInfo;
                ToolTip.SetTip(mTotalProgressHeader, currentUploadInfo);
            }

            mCurrentBlockProgressField.IsVisible = bShowCurrentBlockProgress;
            mCurrentBlockProgressBar.IsVisible = bShowCurrentBlockProgress;

            // Same clamp as the total bar: a percent outside 0–100 becomes 1.
            int percent = GetProgressBarPercent.ForTransfer(
                uploadStatus.CheckinProgress.CurrentCheckinBlock.UploadedSize,
                uploadStatus.CheckinProgress.CurrentCheckinBlock.BlockSize);

            mCurrentBlockProgressBar.Value = IsValidValue(percent) ? percent : 1;

            mCurrentBlockProgressField.Text = mProgressRender.GetCurrentBlockUploadSize(
               uploadStatus.CheckinProgress.CurrentCheckinBlock,
               currentTime);
        }

        /// <summary>
        /// Inclusive range check; both 0 and 100 count as valid.
        /// </summary>
        static bool IsValidValue(double value)
        {
            return value >= 0 && value <= 100;
        }

        /// <summary>
        /// RestoringFilePermissions, Confirming and Uploading all read "Uploading"; any status not
        /// listed yields an empty string.
        /// </summary>
        static string GetStatusString(Codice.Client.GameUI.Checkin.CheckinProgress.CheckinStatus status)
        {
            switch (status)
            {
                case CheckinProgress.CheckinStatus.Starting:
                    return "Waiting to sync";
                case CheckinProgress.CheckinStatus.RestoringFilePermissions:
                    return "Uploading";
                case CheckinProgress.CheckinStatus.Confirming:
                    return "Uploading";
                case CheckinProgress.CheckinStatus.Uploading:
                    return "Uploading";
                case CheckinProgress.CheckinStatus.Finished:
                    return "Upload completed";
                default:
                    return string.Empty;
            }
        }

        void BuildComponents()
        {
            Orientation = Orientation.Vertical;
            Children.Add(CreateImagePanel());
            Children.Add(CreateProgressPanel());
        }

        Panel CreateImagePanel()
        {
            var grid = new Grid();

            var columnDef1 = new ColumnDefinition();
            var columnDef2 = new ColumnDefinition();
            var columnDef3 = new ColumnDefinition();

            // Star, auto, star columns keep the middle column, which holds the image and label,
            // centred.
            columnDef1.Width = new GridLength(1, GridUnitType.Star);
            columnDef2.Width = GridLength.Auto;
            columnDef3.Width = new GridLength(1, GridUnitType.Star);

            grid.ColumnDefinitions.Add(columnDef1);
            grid.ColumnDefinitions.Add(columnDef2);
            grid.ColumnDefinitions.Add(columnDef3);

            Image imageArrows = ControlBuilder.Images.CreateImage(
                PlasticImages.GetImage(PlasticImages.Name.ImageUpload_128_b),
                IMAGE_SIZE, IMAGE_SIZE);

            mWorkspaceAtOrgLabel = ControlBuilder.TextBlocks.CreateTextBlock(string.Empty);
            mWorkspaceAtOrgLabel.FontWeight = Avalonia.Media.FontWeight.SemiBold;
            mWorkspaceAtOrgLabel.VerticalAlignment = VerticalAlignment.Center;
            mWorkspaceAtOrgLabel.HorizontalAlignment = HorizontalAlignment.Left;
            mWorkspaceAtOrgLabel.Margin = new Thickness(10, 5, 0, 0);

            var uploadImagePanel = new StackPanel();
            uploadImagePanel.Orientation = Orientation.Horizontal;

            uploadImagePanel.Children.Add(imageArrows);
            uploadImagePanel.Children.Add(mWorkspaceAtOrgLabel);

            Grid.SetColumn(uploadImagePanel, 1);
            grid.Children.Add(uploadImagePanel);

            return grid;
        }

        Panel CreateProgressPanel()
        {
            var stackPanel = new StackPanel();
            stackPanel.Orientation = Orientation.Vertical;
            stackPanel.Margin = new Thickness(0, 20, 0, 0);

            mTotalProgressHeader = ControlBuilder.TextBlocks.CreateTextBlock(
                PlasticLocalization.GetString(PlasticLocalization.Name.PathNotAssigned));
            // Long file descriptions are clipped with an ellipsis; Refresh also puts the full text
            // in the tooltip.
            mTotalProgressHeader.TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis;
            mTotalProgressHeader.Margin = new Thickness(0, 0, 0, 5);

            mTotalProgressBar = ControlBuilder.ProgressBars.CreateProgressBar();

            mTotalProgressField = ControlBuilder.TextBlocks.CreateTextBlock();
            mTotalProgressField.Margin = new Thickness(0, 0, 0, 5);

            mCurrentBlockProgressBar = ControlBuilder.ProgressBars.CreateProgressBar();
            // Hidden until Refresh decides the current block should be shown; the text field below
            // starts visible but empty.
            mCurrentBlockProgressBar.IsVisible = false;

            mCurrentBlockProgressField = ControlBuilder.TextBlocks.CreateTextBlock();
            mCurrentBlockProgressField.Margin = new Thickness(0, 0, 0, 5);

            stackPanel.Children.Add(mTotalProgressHeader);
            stackPanel.Children.Add(mTotalProgressBar);
            stackPanel.Children.Add(mTotalProgressField);
            stackPanel.Children.Add(mCurrentBlockProgressBar);
            stackPanel.Children.Add(mCurrentBlockProgressField);

            return stackPanel;
        }

        TextBlock mWorkspaceAtOrgLabel;
        TextBlock mTotalProgressHeader;
        ProgressBar mTotalProgressBar;
        TextBlock mTotalProgressField;
        ProgressBar mCurrentBlockProgressBar;
        TextBlock mCurrentBlockProgressField;

        const double IMAGE_SIZE = 77;

        readonly CheckinUploadProgressRender mProgressRender;
    }
}
