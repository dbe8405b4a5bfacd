/*
 * A modal dialog listing synchronization issues grouped by workspace, one expander per workspace
 * inside a vertical scroll viewer, or an empty-state message when the list is empty. ShowAsync
 * creates the dialog, awaits ShowDialog on the owner window and disposes the dialog afterwards.
 * Exceptions go to ExceptionsHandler, because an async void method has no caller to observe them.
 * Dispose disposes the expanders collected while building and detaches the close button handler.
 */
using System;
using System.Collections.Generic;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

using Codice.CM.Common;
using PlasticGui;
using AppUiFramework;
using static AppUiFramework.ControlBuilder;
using AppUiFramework.Theme;
using AppUiFramework.Exceptions;
using Codice.Client.Common.Threading;
using static VcsTray.CloudDrive.SyncStatus;

namespace VcsTray.TrayApp.SyncIssues
{
    internal class SyncIssuesDialog : PlasticDialog, IDisposable
    {
        internal static async void ShowAsync(
            Avalonia.Controls.Window window,
            List<KeyValuePair<WorkspaceInfo, WorkspaceSyncIssues>> syncIssuesByWorkspace,
            bool hasMultipleOrganizations)
        {
            try
            {
                // The using block disposes the dialog after it closes, and also when ShowDialog
                // throws.
                using (SyncIssuesDialog dialog = new SyncIssuesDialog(
                    syncIssuesByWorkspace,
                    hasMultipleOrganizations))
                {
                    await dialog.ShowDialog<DialogResult>(window);
                }
            }
            catch (Exception ex)
            {
                ExceptionsHandler.HandleException(ex);
            }
        }

        internal SyncIssuesDialog(
            List<KeyValuePair<WorkspaceInfo, WorkspaceSyncIssues>> syncIssuesByWorkspace,
            bool hasMultipleOrganizations)
        {
            Title = PlasticLocalization.GetString(
                PlasticLocalization.Name.SynchronizationIssuesTitle);

            Width = DIALOG_WIDTH;
            Height = DIALOG_HEIGHT;
            // Manual sizing keeps the fixed 680 by 560 size rather than growing with the content;
            // the scroll viewer takes any overflow.
            SizeToContent = SizeToContent.Manual;
            Background = ThemeBrushes.GetBrush(ThemeBrushes.Name.Background);

            BuildComponents(syncIssuesByWorkspace, hasMultipleOrganizations);
        }

        void IDisposable.Dispose()
        {
            // The expander list stays null when the empty-state panel was built, hence the check.
            if (mWorkspaceSyncIssuesExpanders != null)
            {
                foreach (var workspaceSyncIssuesExpander in mWorkspaceSyncIssuesExpanders)
                    workspaceSyncIssuesExpander.Dispose();
            }

            mEventExceptionsCatcher.UnsetClickEvent(
                mCloseButton, CloseButton_Click);
        }

        void CloseButton_Click(object sender, EventArgs e)
        {
            Close();
        }

        void BuildComponents(
            List<KeyValuePair<WorkspaceInfo, WorkspaceSyncIssues>> syncIssuesByWorkspace,
            bool hasMultipleOrganizations)
        {
            // SetTitle is called only when at least one workspace has issues; the empty state goes
            // without it.
            if (syncIssuesByWorkspace.Count > 0)
                SetTitle(PlasticLocalization.GetString(PlasticLocalization.Name.SynchronizationIssuesTitle));

            // The out argument fills mWorkspaceSyncIssuesExpanders only on the non-empty branch.
            Control panel = syncIssuesByWorkspace.Count == 0 ?
                CreateEmptyStatePanel() :
                CreateSyncIssuesScrollViewer(
                    syncIssuesByWorkspace,
                    hasMultipleOrganizations,
                    out mWorkspaceSyncIssuesExpanders);

            AddComponents(panel);

            mCloseButton = ControlBuilder.Buttons.CreateButton(
                PlasticLocalization.GetString(PlasticLocalization.Name.CloseButton));
            // IsCancel lets the Escape key press this button, so Escape also reaches
            // CloseButton_Click.
            mCloseButton.IsCancel = true;
            mEventExceptionsCatcher.SetClickEvent(mCloseButton, CloseButton_Click);

            AddButtons(null, mCloseButton);
        }

        static Panel CreateEmptyStatePanel()
        {
            StackPanel statusPanel = new StackPanel();
            statusPanel.Orientation = Orientation.Vertical;

            Image emptyStatusIcon = ControlBuilder.Images.CreateImage(
                PlasticImages.GetImage(
                    PlasticImages.Name.StatusCheck32,
                    ThemeBrushes.Name.EmptyStateMessage),
                IMAGE_SIZE,
                IMAGE_SIZE);

            // Margins of 20 above the icon, 20 above the message and 10 below it space the three
            // stacked lines.
            emptyStatusIcon.Margin = new Thickness(0, 20, 0, 0);

            TextBlock messageTextBlock = ControlBuilder.TextBlocks.CreateEmptyStateMessage(
                PlasticLocalization.GetString(
                    PlasticLocalization.Name.EmptyStateSynchronizationIssuesTitle));

            messageTextBlock.Margin = new Thickness(0, 20, 0, 10);

            TextBlock detailsTextBlock = ControlBuilder.TextBlocks.CreateTextBlock(
                PlasticLocalization.GetString(
                    PlasticLocalization.Name.EmptyStateSynchronizationIssuesDetails));

            detailsTextBlock.TextAlignment = TextAlignment.Center;

            statusPanel.Children.Add(emptyStatusIcon);
            statusPanel.Children.Add(messageTextBlock);
            statusPanel.Children.Add(detailsTextBlock);

            return ControlBuilder.Panels.CreateCenteredContentPanel(statusPanel);
        }

        static ScrollViewer CreateSyncIssuesScrollViewer(
            List<KeyValuePair<WorkspaceInfo, WorkspaceSyncIssues>> syncIssuesByworkspace,
            bool hasMultipleOrganizations,
            out List<WorkspaceSyncIssuesExpander> workspaceSyncIssuesExpanders)
        {
            ScrollViewer result = new ScrollViewer();

            result.Background = ThemeBrushes.GetBrush(ThemeBrushes.Name.Background);

            // The vertical scroll bar appears only when the expanders are taller than the dialog's
            // content area.
            result.VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto;
            result.Content = CreateSyncIssuesPanel(
                syncIssuesByworkspace,
                hasMultipleOrganizations,
                out workspaceSyncIssuesExpanders);

            return result;
        }

        static Panel CreateSyncIssuesPanel(
            List<KeyValuePair<WorkspaceInfo, WorkspaceSyncIssues>> syncIssuesByworkspace,
            bool hasMultipleOrganizations,
            out List<WorkspaceSyncIssuesExpander> workspaceSyncIssuesExpanders)
        {
            // Capacity is preset to the workspace count. Each expander is built from the workspace
            // ClientPath and its issues in list order. It is added both to the returned list,
            // which Dispose walks, and to the panel.
            workspaceSyncIssuesExpanders = new List<WorkspaceSyncIssuesExpander>(
                syncIssuesByworkspace.Count);

            StackPanel result = new StackPanel();

            foreach (var wkSyncIssues in syncIssuesByworkspace)
            {
                WorkspaceSyncIssuesExpander expander = new WorkspaceSyncIssuesExpander(
                    wkSyncIssues.Key.ClientPath,
                    wkSyncIssues.Value,
                    hasMultipleOrganizations);

                workspaceSyncIssuesExpanders.Add(expander);
                result.Children.Add(expander);
            }

            return result;
        }

        Button mCloseButton;
        List<WorkspaceSyncIssuesExpander> mWorkspaceSyncIssuesExpanders;

        readonly EventExceptionsCatcher mEventExceptionsCatcher = new EventExceptionsCatcher();

        /// <summary>
        /// The empty-state icon is drawn at 65 by 65.
        /// </summary>
        const double IMAGE_SIZE = 65;
        const int DIALOG_WIDTH = 680;
        const int DIALOG_HEIGHT = 560;
    }
}
