/*
 * A horizontal, right-aligned bar that shows the download progress of a new version and lets the
 * user cancel it or restart to upgrade. It starts hidden. A NewVersionNotificationLogic object,
 * supplied through SetNewVersionNotificationLogic, drives the bar through the explicitly
 * implemented interface members: it shows or hides the bar, pushes percentage and text updates,
 * reports errors, swaps in the restart button and resets the layout. The two button handlers call
 * back into that same logic object, so it has to be set before either button can be clicked. Click
 * handlers are attached through an EventExceptionsCatcher in BuildComponents and detached in
 * Dispose.
 */
using System;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Interactivity;

using PlasticGui;
using PlasticGui.EventTracking;
using Codice.Client.Common.EventTracking;
using PlasticGui.NewVersion;

using AppUiFramework;
using static AppUiFramework.ControlBuilder;
using AppUiFramework.Theme;
using AppUiFramework.Exceptions;

using Codice.Client.Common;

namespace VcsTray.TrayApp
{
    public class DownloadNewVersionBar : StackPanel, NewVersionNotificationLogic.IDownloadNewVersionBar
    {
        /// <summary>
        /// Builds every child control first, then hides the whole bar until the logic sets the
        /// interface's IsVisible.
        /// </summary>
        internal DownloadNewVersionBar()
        {
            BuildComponents();

            IsVisible = false;
        }

        internal void Dispose()
        {
            // The null check covers a bar disposed before any logic was attached; otherwise the
            // logic is asked to cancel its download.
            if (mNewVersionNotificationLogic != null)
                mNewVersionNotificationLogic.CancelDownload();

            // Detaches, through the same catcher, the two handlers that BuildComponents attached.
            mEventExceptionsCatcher.UnsetClickEvent(
                mCancelButton, CancelButton_Click);
            mEventExceptionsCatcher.UnsetClickEvent(
                mRestartAndUpgradeButton, RestartAndUpgradeButton_Click);
        }

        /// <summary>
        /// Explicit interface property that just forwards to the inherited Control.IsVisible of the
        /// whole bar.
        /// </summary>
        bool NewVersionNotificationLogic.IDownloadNewVersionBar.IsVisible
        {
            get { return IsVisible; }
            set { IsVisible = value; }
        }

        void NewVersionNotificationLogic.IDownloadNewVersionBar.ShowError(string text)
        {
            // The label gets a fixed message, while the detailed error text goes only to the
            // status button's tooltip and the icon switches to the error image.
            mLabel.Text = "There was an error in the download";

            UpdateStatusIconAsError(
                mStatusButton,
                mTooltipTextBlock,
                text);
        }

        /// <summary>
        /// While the download is running, the label keeps the percentage text written by
        /// UpdateProgressPercentage, so intermediate progress text reaches only the tooltip.
        /// </summary>
        void NewVersionNotificationLogic.IDownloadNewVersionBar.UpdateProgressText(
            string progressText,
            bool isFinishedDownloading)
        {
            // when it's finished downloading we're changing the
            // text of the label
            if (isFinishedDownloading)
                mLabel.Text = progressText;

            UpdateStatusIconAsInfo(
                mStatusButton,
                mTooltipTextBlock,
                progressText);
        }

        void NewVersionNotificationLogic.IDownloadNewVersionBar.UpdateProgressPercentage(
            int progressPercentage)
        {
            // For example, 42 gives "Downloading update 42%", and the ProgressBar's default 0 to
            // 100 range takes the percentage as is.
            mLabel.Text = string.Format("Downloading update {0}%", progressPercentage);

            mProgressBar.Value = progressPercentage;
        }

        void NewVersionNotificationLogic.IDownloadNewVersionBar.ShowRestartAndUpgradeButton()
        {
            // Final layout: the label stands alone with a 2-pixel top margin in place of the icon
            // and progress bar, and the restart button replaces cancel.
            mLabel.Margin = new Thickness(0, 2, 0, 0);

            mStatusButton.IsVisible = false;
            mProgressBar.IsVisible = false;

            mCancelButton.IsVisible = false;
            mRestartAndUpgradeButton.IsVisible = true;
        }

        void NewVersionNotificationLogic.IDownloadNewVersionBar.Reset()
        {
            // Undoes both ShowRestartAndUpgradeButton and ShowError: it clears the label margin
            // and text, restores the info icon with an empty tooltip, and returns to the progress
            // layout with cancel showing.
            mLabel.Margin = new Thickness(0);
            mLabel.Text = string.Empty;

            UpdateStatusIconAsInfo(
                mStatusButton,
                mTooltipTextBlock,
                string.Empty);

            mStatusButton.IsVisible = true;
            mProgressBar.IsVisible = true;

            mCancelButton.IsVisible = true;
            mRestartAndUpgradeButton.IsVisible = false;
        }

        void NewVersionNotificationLogic.IDownloadNewVersionBar.SetNewVersionNotificationLogic(
            NewVersionNotificationLogic newVersionNotificationLogic)
        {
            mNewVersionNotificationLogic = newVersionNotificationLogic;
        }

        /// <summary>
        /// Asks for confirmation first; answering No skips both the tracking event and the
        /// cancellation.
        /// </summary>
        void CancelButton_Click(object sender, EventArgs e)
        {
            if (!GuiMessage.ShowYesNoQuestion(
                PlasticLocalization.GetString(
                    PlasticLocalization.Name.CancelNewVersionDownloadConfirmationTitle),
                PlasticLocalization.GetString(
                    PlasticLocalization.Name.CancelNewVersionDownloadConfirmation)))
                return;

            TrackFeatureUseEvent.For(
                GetEventCloudOrganization.Default(),
                "cancel download version click");

            // Relies on SetNewVersionNotificationLogic having been called, because the field is
            // used here without a null check.
            mNewVersionNotificationLogic.CancelDownload();
        }

        void RestartAndUpgradeButton_Click(object sender, EventArgs e)
        {
            TrackFeatureUseEvent.For(
                GetEventCloudOrganization.Default(),
                "restart and upgrade button click");

            mNewVersionNotificationLogic.RestartAndUpgrade();
        }

        /// <summary>
        /// Replaces the button content with a freshly built info image on each call. The tooltip
        /// TextBlock is the object attached in CreateProgressLabelPanel, so setting its Text
        /// changes the visible tooltip.
        /// </summary>
        static void UpdateStatusIconAsInfo(
            Button statusButton,
            TextBlock tooltipTextBlock,
            string infoText)
        {
            statusButton.Content = ControlBuilder.Buttons.CreateSmallButtonImage(
                PlasticImages.GetImage(
                    PlasticImages.Name.StatusInfo,
                    ThemeBrushes.Name.DynamicIcon));

            tooltipTextBlock.Text = infoText;
        }

        /// <summary>
        /// Same as UpdateStatusIconAsInfo, but uses the server-offline image with the enabled-icon
        /// brush to mark an error.
        /// </summary>
        static void UpdateStatusIconAsError(
            Button statusButton,
            TextBlock tooltipTextBlock,
            string infoText)
        {
            statusButton.Content = ControlBuilder.Buttons.CreateSmallButtonImage(
                PlasticImages.GetImage(
                    PlasticImages.Name.StatusServerOffline,
                    ThemeBrushes.Name.DynamicEnabledIcon));

            tooltipTextBlock.Text = infoText;
        }

        void BuildComponents()
        {
            Orientation = Orientation.Horizontal;
            HorizontalAlignment = HorizontalAlignment.Right;

            mCancelButton = CreateButton(PlasticLocalization.GetString(
                PlasticLocalization.Name.CancelButton));
            mEventExceptionsCatcher.SetClickEvent(
                mCancelButton, CancelButton_Click);

            mRestartAndUpgradeButton = CreateButton(PlasticLocalization.GetString(
                PlasticLocalization.Name.RestartAndUpgrade));
            // The "primary" style class styles this button as the main action, unlike the plain
            // cancel button.
            mRestartAndUpgradeButton.Classes.Add("primary");
            mEventExceptionsCatcher.SetClickEvent(
                mRestartAndUpgradeButton,
                RestartAndUpgradeButton_Click);

            // Both buttons stay hidden until Reset shows cancel or ShowRestartAndUpgradeButton
            // shows restart.
            mCancelButton.IsVisible = mRestartAndUpgradeButton.IsVisible = false;

            // Child order sets the left-to-right layout: progress panel first, then cancel, then
            // restart; only one button is visible at a time.
            Children.Add(CreateProgressPanel());
            Children.Add(mCancelButton);
            Children.Add(mRestartAndUpgradeButton);
        }

        Panel CreateProgressPanel()
        {
            StackPanel panel = new StackPanel();

            panel.VerticalAlignment = VerticalAlignment.Center;
            // A minimum of 210 keeps the label and progress bar at least that wide whatever text
            // the label holds.
            panel.MinWidth = PROGRESS_MIN_WIDTH;

            mProgressBar = new ProgressBar();

            panel.Children.Add(CreateProgressLabelPanel());
            panel.Children.Add(mProgressBar);

            return panel;
        }

        Panel CreateProgressLabelPanel()
        {
            DockPanel result = new DockPanel();

            mLabel = ControlBuilder.TextBlocks.CreateTextBlock();
            mLabel.VerticalAlignment = VerticalAlignment.Center;
            mLabel.FontSize = ThemeFontSizes.GetFontSize(
                ThemeFontSizes.Name.StatusText);

            // The initial icon matches what UpdateStatusIconAsInfo sets, so the bar starts in the
            // info state.
            mStatusButton = ControlBuilder.Buttons.CreateSmallLinkButton(
                PlasticImages.GetImage(
                    PlasticImages.Name.StatusInfo,
                    ThemeBrushes.Name.DynamicIcon));
            mStatusButton.Padding = ControlBuilder.Margin.DefaultLeft;

            mTooltipTextBlock = ControlBuilder.TextBlocks.CreateTextBlock(string.Empty);
            mTooltipTextBlock.FontFamily = ThemeFontFamilies.GetFontFamily(ThemeFontFamilies.Name.Default);

            // The tooltip is a TextBlock rather than a string, so later Text updates change the
            // tooltip in place without calling SetTip again.
            ToolTip.SetTip(mStatusButton, mTooltipTextBlock);

            result.AddChildren(
                null, mLabel, null,
                mStatusButton, null);
            return result;
        }

        static Button CreateButton(string text)
        {
            Button result = ControlBuilder.Buttons.CreateButton(text);

            // MinHeight 0, the status font size and small padding make the button compact enough
            // to sit beside the status label.
            result.MinHeight = 0;
            result.FontSize = ThemeFontSizes.GetFontSize(ThemeFontSizes.Name.StatusText);
            result.Margin = new Thickness(5, 1, 0, 0);
            result.Padding = new Thickness(5, 2);
            return result;
        }

        TextBlock mLabel;
        Button mStatusButton;
        TextBlock mTooltipTextBlock;
        ProgressBar mProgressBar;
        Button mCancelButton;
        Button mRestartAndUpgradeButton;

        NewVersionNotificationLogic mNewVersionNotificationLogic;

        const int PROGRESS_MIN_WIDTH = 210;

        readonly EventExceptionsCatcher mEventExceptionsCatcher = new EventExceptionsCatcher();
    }
}
