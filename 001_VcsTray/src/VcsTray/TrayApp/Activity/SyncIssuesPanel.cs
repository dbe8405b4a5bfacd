/*
 * Shows a centred empty-state view for file sync problems: an image, a headline, and a row holding
 * an explanation sentence and a button. The button asks the tray icon given at construction to
 * show the sync issues, and that icon is the only thing the panel calls outward. Refresh rewrites
 * the explanation for the current number of workspaces with issues. Dispose detaches the button's
 * click handler, so the owner should call it when the panel is discarded.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;

using AppUiFramework;
using AppUiFramework.Theme;
using AppUiFramework.Exceptions;

using PlasticGui;

namespace VcsTray.TrayApp.Activity
{
    internal class SyncIssuesPanel : Grid
    {
        internal SyncIssuesPanel(ActivityDialog.IAppTrayIcon appTrayIcon)
        {
            mAppTrayIcon = appTrayIcon;
            BuildComponents();
        }

        /// <summary>
        /// Removes the handler through the same catcher instance that attached it in
        /// CreateExplanationPanel, so attach and detach stay paired.
        /// </summary>
        internal void Dispose()
        {
            mEventExceptionsCatcher.UnsetClickEvent(
                mViewSyncIsssuesButton,
                ViewSyncIsssuesButton_Click);
        }

        internal void Refresh(int workspacesWithSyncIssuesCount)
        {
            mEmptyStateExplanation.Text = GetEmptyStateExplanation(
                workspacesWithSyncIssuesCount);
        }

        void ViewSyncIsssuesButton_Click(object sender, System.EventArgs e)
        {
            mAppTrayIcon.ViewSyncIssues();
        }

        /// <summary>
        /// Singular wording is used only for exactly one. Every other count, including zero, uses
        /// the plural text with the count inserted; for example, 3 gives the many-organization
        /// message formatted with 3.
        /// </summary>
        static string GetEmptyStateExplanation(int workspacesWithSyncIssuesCount)
        {
            if (workspacesWithSyncIssuesCount == 1)
                return PlasticLocalization.GetString(
                    PlasticLocalization.Name.SyncIssuesStatusPartiallyRedTextOneOrg);

            return PlasticLocalization.GetString(
                PlasticLocalization.Name.SyncIssuesStatusPartiallyRedTextManyOrg,
                workspacesWithSyncIssuesCount);
        }

        void BuildComponents()
        {
            // The two equal star columns split the leftover width, keeping the middle auto column,
            // where the content goes, centred.
            ColumnDefinition columnDef1 = new ColumnDefinition();
            ColumnDefinition columnDef2 = new ColumnDefinition();
            ColumnDefinition columnDef3 = new ColumnDefinition();

            columnDef1.Width = new GridLength(1, GridUnitType.Star);
            columnDef2.Width = GridLength.Auto;
            columnDef3.Width = new GridLength(1, GridUnitType.Star);

            ColumnDefinitions.Add(columnDef1);
            ColumnDefinitions.Add(columnDef2);
            ColumnDefinitions.Add(columnDef3);

            Panel panel = CreateContentPanel();

            Grid.SetColumn(panel, 1);
            Children.Add(panel);
        }

        Panel CreateContentPanel()
        {
            var stackPanel = new StackPanel();
            stackPanel.Orientation = Orientation.Vertical;

            var imageEmptyState = ControlBuilder.Images.CreateImage(
                PlasticImages.GetImage(
                    PlasticImages.Name.ImageSyncIssues_128_b,
                    ThemeBrushes.Name.EmptyStateImageFill),
                IMAGE_SIZE, IMAGE_SIZE);
            imageEmptyState.Margin = new Thickness(0, 22, 0, 0);

            var labelEmptyState = ControlBuilder.TextBlocks.CreateEmptyStateMessage(
                PlasticLocalization.GetString(PlasticLocalization.Name.FileSyncHasProbems));
            labelEmptyState.Margin = new Thickness(0, 20, 0, 10);

            stackPanel.Children.Add(imageEmptyState);
            stackPanel.Children.Add(labelEmptyState);
            stackPanel.Children.Add(CreateExplanationPanel());

            return stackPanel;
        }

        Panel CreateExplanationPanel()
        {
            var panel = new StackPanel();

            panel.Orientation = Orientation.Horizontal;

            // Kept in a field because Refresh sets its text; it is empty until then.
            mEmptyStateExplanation = ControlBuilder.TextBlocks.CreateTextBlock(string.Empty);
            mEmptyStateExplanation.Margin = new Thickness(0, 1, 5, 0);

            mViewSyncIsssuesButton = ControlBuilder.Buttons.CreateButton(
                PlasticLocalization.GetString(PlasticLocalization.Name.ViewSyncIssuesButton));
            mViewSyncIsssuesButton.VerticalAlignment = VerticalAlignment.Center;
            // A small minimum height and no vertical padding let the button sit in line with the
            // explanation text beside it.
            mViewSyncIsssuesButton.MinHeight = 18;
            mViewSyncIsssuesButton.Padding = new Thickness(5, 0);

            // Attached via mEventExceptionsCatcher, the same instance Dispose later uses with
            // UnsetClickEvent to detach this exact handler.
            mEventExceptionsCatcher.SetClickEvent(
                mViewSyncIsssuesButton,
                ViewSyncIsssuesButton_Click);

            panel.Children.Add(mEmptyStateExplanation);
            panel.Children.Add(mViewSyncIsssuesButton);

            return panel;
        }

        TextBlock mEmptyStateExplanation;
        Button mViewSyncIsssuesButton;

        readonly ActivityDialog.IAppTrayIcon mAppTrayIcon;

        readonly EventExceptionsCatcher mEventExceptionsCatcher = new EventExceptionsCatcher();

        const double IMAGE_SIZE = 65;
    }
}
