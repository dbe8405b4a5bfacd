/*
 * Shows one workspace's sync issues as an expander that starts open. Its header shows the
 * workspace name, the last sync time with the issue count, and an actions button. The expander
 * implements the menu operations itself and passes itself to that button, so menu clicks open the
 * workspace path or copy a text report of the issues. The body shows the monitor error alone when
 * one exists. Otherwise it shows separate download and upload sections, and each section lists its
 * issues in a virtualized items control.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input.Platform;
using Avalonia.Layout;

using AppUiFramework;
using static AppUiFramework.ControlBuilder;
using AppUiFramework.Theme;

using PlasticGui;

using Codice.CM.Common;

using ThemeFontSizes = AppUiFramework.Theme.ThemeFontSizes;
using WorkspaceSyncIssues = VcsTray.CloudDrive.SyncStatus.WorkspaceSyncIssues;

namespace VcsTray.TrayApp.SyncIssues
{
    internal class WorkspaceSyncIssuesExpander : Expander, WorkspaceSyncIssuesActionsButton.IWorkspaceSyncIssuesMenuOperations
    {
        internal WorkspaceSyncIssuesExpander(
            string wkPath, WorkspaceSyncIssues workspaceSyncIssues, bool hasMultipleOrganizations)
        {
            mWkPath = wkPath;
            mWorkspaceSyncIssues = workspaceSyncIssues;
            mHasMultipleOrganizations = hasMultipleOrganizations;

            BuildComponents(mWkPath, mWorkspaceSyncIssues, mHasMultipleOrganizations);
            // Set after the header and content exist, so the expander opens already filled.
            IsExpanded = true;
        }

        /// <summary>
        /// mActionsButton is created while the header is built in the constructor, so it is never
        /// null here.
        /// </summary>
        internal void Dispose()
        {
            mActionsButton.Dispose();
        }

        void WorkspaceSyncIssuesActionsButton.IWorkspaceSyncIssuesMenuOperations.OpenInExplorer()
        {
            FileSystemOperation.OpenInExplorer(mWkPath);
        }

        void WorkspaceSyncIssuesActionsButton.IWorkspaceSyncIssuesMenuOperations.CopySyncIssues()
        {
            // GetTopLevel gives null when the expander is not attached to a window; the copy is
            // then silently skipped.
            IClipboard clipboard = TopLevel.GetTopLevel(this)?.Clipboard;

            if (clipboard == null)
                return;

            // The report is built from the same data the expander shows, so the copied text
            // matches what is on screen.
            string text = BuildSyncIssuesReport.BuildReport(
                mWkPath, mWorkspaceSyncIssues, mHasMultipleOrganizations);

            clipboard.SetTextAsync(text);
        }

        private void BuildComponents(
            string wkPath, WorkspaceSyncIssues workspaceSyncIssues, bool hasMultipleOrganizations)
        {
            BorderThickness = new Thickness(1);
            HorizontalContentAlignment = HorizontalAlignment.Stretch;
            Margin = new Thickness(0, 0, 0, 10);

            Header = CreateWorkspaceExpanderHeader(
                wkPath, workspaceSyncIssues, hasMultipleOrganizations, this);

            Content = CreateWorkspaceExpanderContent(wkPath, workspaceSyncIssues);
        }

        private Panel CreateWorkspaceExpanderHeader(
            string wkPath,
            WorkspaceSyncIssues workspaceSyncIssues,
            bool hasMultipleOrganizations,
            WorkspaceSyncIssuesActionsButton.IWorkspaceSyncIssuesMenuOperations menuOperations)
        {
            DockPanel header = new DockPanel();

            TextBlock wkNameTextBlock = TextBlocks.CreateBoldTextBlock(
                BuildSyncIssuesReport.GetWorkspaceHeaderName(wkPath, hasMultipleOrganizations));
            wkNameTextBlock.VerticalAlignment = VerticalAlignment.Center;

            // The menu operations passed in are this expander, which connects the button's menu
            // items to the explicit interface methods above.
            mActionsButton = new WorkspaceSyncIssuesActionsButton(menuOperations);

            TextBlock syncDatabaseTimeTextBlock = TextBlocks.CreateTextBlock(
                BuildSyncIssuesReport.GetWorkspaceSyncDetails(
                    workspaceSyncIssues.LastUpdateTimeUtc, workspaceSyncIssues.GetIssuesCount()));
            syncDatabaseTimeTextBlock.VerticalAlignment = VerticalAlignment.Center;
            syncDatabaseTimeTextBlock.HorizontalAlignment = HorizontalAlignment.Right;
            syncDatabaseTimeTextBlock.FontSize = AppUiFramework.Theme.ThemeFontSizes.GetFontSize(
                ThemeFontSizes.Name.Footer1);
            syncDatabaseTimeTextBlock.Margin = new Thickness(5, 0);

            header.AddChildren(
                null,
                wkNameTextBlock,
                syncDatabaseTimeTextBlock,
                mActionsButton,
                null);

            return header;
        }

        private static Control CreateWorkspaceExpanderContent(
            string wkPath, WorkspaceSyncIssues workspaceSyncIssues)
        {
            // A monitor issue replaces the whole issue list: when it is present, no download or
            // upload sections are built.
            return new Border()
            {
                BorderThickness = new Thickness(1, 0, 1, 1),
                BorderBrush = ThemeBrushes.GetBrush(ThemeBrushes.Name.SyncIssuesBorder),
                Padding = new Thickness(10, 5),
                Child = workspaceSyncIssues.HasMonitorIssue() ?
                    CreateMonitorIssueTextBlock(workspaceSyncIssues.MonitorIssue) :
                    CreateSyncIssuesPanel(wkPath, workspaceSyncIssues)
            };
        }

        private static TextBlock CreateMonitorIssueTextBlock(ErrorMessage monitorIssue)
        {
            TextBlock monitorIssueTextBlock = TextBlocks.CreateMultilineTextBlock(monitorIssue.Error);
            monitorIssueTextBlock.VerticalAlignment = VerticalAlignment.Stretch;
            return monitorIssueTextBlock;
        }

        /// <summary>
        /// Each section is added only if it has issues, so a workspace with only upload issues
        /// shows just the upload section. With neither section and no monitor issue, the panel is
        /// empty.
        /// </summary>
        private static Panel CreateSyncIssuesPanel(
            string wkPath, WorkspaceSyncIssues workspaceSyncIssues)
        {
            StackPanel result = new StackPanel();
            result.Orientation = Orientation.Vertical;

            if (workspaceSyncIssues.HasDownloadIssues())
            {
                result.Children.Add(CreateOperationIssuesPanel(
                    wkPath,
                    PlasticLocalization.GetString(
                        PlasticLocalization.Name.SyncIssuesWithDownloads),
                    workspaceSyncIssues.DownloadIssues));
            }

            if (workspaceSyncIssues.HasUploadIssues())
            {
                result.Children.Add(CreateOperationIssuesPanel(
                    wkPath,
                    PlasticLocalization.GetString(
                        PlasticLocalization.Name.SyncIssuesWithUploads),
                    workspaceSyncIssues.UploadIssues));
            }

            return result;
        }

        private static Panel CreateOperationIssuesPanel(
            string wkPath, string operationText, System.Collections.Generic.List<ErrorMessage> syncIssues)
        {
            StackPanel result = new StackPanel();
            result.Orientation = Orientation.Vertical;

            ItemsControl itemsControl = new ItemsControl();
            // A virtualizing panel keeps long issue lists cheap, because item panels are built as
            // they scroll into view.
            itemsControl.ItemsPanel =
                new FuncTemplate<Panel>(() => new VirtualizingStackPanel());

            // The true flag lets Avalonia recycle the built SyncIssuePanel controls across items.
            // Each one is built from the workspace path and a single ErrorMessage.
            itemsControl.DataTemplates.Add(
                new FuncDataTemplate<ErrorMessage>((syncIssue, _) =>
                    new SyncIssuePanel(wkPath, syncIssue), true));

            itemsControl.ItemsSource = syncIssues;

            // The header shows the number of items in the list at build time; later changes to the
            // list would not update it.
            result.Children.Add(CreateOperationIssuesHeaderPanel(
                operationText, syncIssues.Count));
            result.Children.Add(itemsControl);

            return result;
        }

        private static Panel CreateOperationIssuesHeaderPanel(
            string operationText, int numIssues)
        {
            DockPanel result = new DockPanel();
            result.Margin = new Thickness(0, 5, 19, 5);

            TextBlock operationTextBlock = TextBlocks.CreateTextBlock(operationText);
            operationTextBlock.VerticalAlignment = VerticalAlignment.Center;
            operationTextBlock.FontWeight = Avalonia.Media.FontWeight.DemiBold;

            TextBlock issuesTextBlock = TextBlocks.CreateTextBlock(
                BuildSyncIssuesReport.GetSyncIssuesDetails(numIssues));
            issuesTextBlock.FontSize = AppUiFramework.Theme.ThemeFontSizes.GetFontSize(
                ThemeFontSizes.Name.Footer1);
            issuesTextBlock.VerticalAlignment = VerticalAlignment.Center;

            result.AddChildren(null, operationTextBlock, null, issuesTextBlock, null);

            return result;
        }

        WorkspaceSyncIssuesActionsButton mActionsButton;

        readonly string mWkPath;
        readonly WorkspaceSyncIssues mWorkspaceSyncIssues;
        readonly bool mHasMultipleOrganizations;
    }
}
