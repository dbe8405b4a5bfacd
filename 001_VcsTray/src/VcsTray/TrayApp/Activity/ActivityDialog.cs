/*
 * Shows a dialog with the cloud-sync activity of the tray app. It has two forms: a header-only
 * form, and a form that reads a SyncStatus. In the second form, a timer fires every 250 ms and
 * asks SyncStatus for its current Progress. Each tick rewrites the header title and picks one of
 * four lazily created panels to show in the progress container. Closing the dialog runs Dispose,
 * which detaches the shared download bar from its parent, unhooks the handlers and stops the
 * timer.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using PlasticGui;
using PlasticGui.WorkspaceWindow;

using VcsTray.CloudDrive;

using AppUiFramework;
using static AppUiFramework.ControlBuilder;
using AppUiFramework.Exceptions;
using AppUiFramework.Theme;
using AppUiFramework.Threading;

using ThemeBrushes = AppUiFramework.Theme.ThemeBrushes;
using ThemeFontSizes = AppUiFramework.Theme.ThemeFontSizes;
using Progress = VcsTray.CloudDrive.SyncStatus.Progress;
using Stage = VcsTray.CloudDrive.SyncStatus.Stage;
using UploadStatus = VcsTray.CloudDrive.SyncStatus.UploadStatus;

namespace VcsTray.TrayApp.Activity
{
    internal class ActivityDialog : PlasticDialog
    {
        /// <summary>
        /// Lets the sync-issues panel ask the tray icon to show the sync issues view; the dialog
        /// only passes it through to SyncIssuesPanel.
        /// </summary>
        internal interface IAppTrayIcon
        {
            internal void ViewSyncIssues();
        }

        internal static ActivityDialog BuildWithSyncStatus(
            DownloadNewVersionBar downloadNewVersionBar,
            IAppTrayIcon appTrayIcon,
            SyncStatus syncStatus)
        {
            return new ActivityDialog(
                downloadNewVersionBar, appTrayIcon, syncStatus);
        }

        /// <summary>
        /// Builds the header-only dialog, which has no SyncStatus, timer, progress area or close
        /// button.
        /// </summary>
        internal static ActivityDialog BuildWithoutSyncStatus(
            DownloadNewVersionBar downloadNewVersionBar,
            IAppTrayIcon appTrayIcon)
        {
            return new ActivityDialog(downloadNewVersionBar, appTrayIcon);
        }

        /// <summary>
        /// Header-only form: the height is just enough for the header, and the title is the fixed
        /// tray title rather than one derived from progress.
        /// </summary>
        ActivityDialog(
            DownloadNewVersionBar downloadNewVersionBar,
            IAppTrayIcon appTrayIcon)
        {
            mDownloadNewVersionBar = downloadNewVersionBar;
            mAppTrayIcon = appTrayIcon;

            Title = PlasticLocalization.GetString(
                PlasticLocalization.Name.SyncStatus);

            Width = DIALOG_WIDTH;
            Height = DIALOG_HEIGHT_WITHOUT_PROGRESS;
            SizeToContent = SizeToContent.Manual;
            Background = ThemeBrushes.GetBrush(ThemeBrushes.Name.GrayLight);

            BuildComponentsWithoutSyncStatus(downloadNewVersionBar);

            mEventExceptionsCatcher.SetClosedEvent(
                this, ActivityDialog_Closed);

            mTitle.Text = VCS_TRAY_TITLE;
        }

        ActivityDialog(
            DownloadNewVersionBar downloadNewVersionBar,
            IAppTrayIcon appTrayIcon,
            SyncStatus syncStatus)
        {
            mDownloadNewVersionBar = downloadNewVersionBar;
            mAppTrayIcon = appTrayIcon;
            // mSyncStatus is set only by this constructor, so UpdateProgress must never run for a
            // header-only dialog; StartTicking is likewise called only here.
            mSyncStatus = syncStatus;

            Title = PlasticLocalization.GetString(
                PlasticLocalization.Name.SyncStatus);

            Width = DIALOG_WIDTH;
            Height = DIALOG_HEIGHT;
            SizeToContent = SizeToContent.Manual;
            Background = ThemeBrushes.GetBrush(ThemeBrushes.Name.GrayLight);

            BuildComponentsWithSyncStatus(downloadNewVersionBar);

            mEventExceptionsCatcher.SetClosedEvent(
                this, ActivityDialog_Closed);

            // Sets the title once from the current progress so the header is not blank before the
            // first tick. The progress container stays empty until that first tick fills it.
            Progress progress = syncStatus.GetCurrentProgress();

            UpdateState(
                mTitle,
                progress.IsUpdatingServers,
                progress.IsUpdatingWorkspaceLists,
                progress.IsSyncingWorkspaceContent,
                progress.IsSyncPaused);

            StartTicking();
        }

        /// <summary>
        /// Runs from the Closed event. The download bar is handed in by the caller, so it is
        /// removed from this dialog's tree, which lets it be placed in another window later.
        /// </summary>
        void Dispose()
        {
            if (mDownloadNewVersionBar != null)
                ((Panel)mDownloadNewVersionBar.Parent).Children.Remove(mDownloadNewVersionBar);

            mEventExceptionsCatcher.UnsetClosedEvent(
                this, ActivityDialog_Closed);

            mEventExceptionsCatcher.UnsetClickEvent(
                mCloseButton, CloseButton_Click);

            // In the header-only form no timer was created, so StopTimer returns at once.
            StopTimer();
        }

        void ActivityDialog_Closed(object sender, System.EventArgs e)
        {
            Dispose();
        }

        void StartTicking()
        {
            // A new timer is made each time, and StopTimer nulls the field, so a second
            // StartTicking would need a matching StopTimer first.
            mTimer = new PlasticDispatcherTimer(250);

            mEventExceptionsCatcher.SetTickEvent(
                mTimer, UpdateProgress);

            mTimer.Start();
        }

        void StopTimer()
        {
            if (mTimer == null)
                return;

            mTimer.Stop();

            mEventExceptionsCatcher.UnsetTickEvent(
                mTimer, UpdateProgress);

            mTimer = null;
        }

        /// <summary>
        /// Runs on every timer tick. Priority order: with no workspace in progress, sync issues win
        /// over the "waiting" up-to-date view; otherwise an active download wins over an upload,
        /// which wins over sync issues, which win over the up-to-date view for the workspace's
        /// stage. For example, if a download and an upload are both active, only the download panel
        /// is shown.
        /// </summary>
        void UpdateProgress(object sender, System.EventArgs e)
        {
            Progress progress = mSyncStatus.GetCurrentProgress();

            UpdateState(
                mTitle,
                progress.IsUpdatingServers,
                progress.IsUpdatingWorkspaceLists,
                progress.IsSyncingWorkspaceContent,
                progress.IsSyncPaused);

            // NOTE: reordering these ifs will cause the UI to blink when two are processing simultaneously.
            // In that case, we'll be swapping between the two views every 250 ms
            if (progress.WorkspaceProgress == null)
            {
                if (progress.WorkspaceWithSyncIssuesCount > 0)
                {
                    ShowSyncIssuesPanel(progress.WorkspaceWithSyncIssuesCount);
                    return;
                }

                ShowUpToDatePanel(Stage.Waiting);
                return;
            }

            // A null download status means no download is running; the upload status is never null
            // here but may be empty.
            ProgressData downloadProgress = progress.WorkspaceProgress.GetDownloadStatus();
            if (downloadProgress != null)
            {
                ShowDownloadProgressPanel(
                    progress.WorkspaceProgress.OrganizationName,
                    progress.WorkspaceProgress.WorkspacePath,
                    downloadProgress);
                return;
            }

            UploadStatus uploadStatus = progress.WorkspaceProgress.UploadStatus;
            if (!uploadStatus.IsEmpty())
            {
                ShowUploadProgressPanel(
                    progress.WorkspaceProgress.OrganizationName,
                    progress.WorkspaceProgress.WorkspacePath,
                    uploadStatus);
                return;
            }

            if (progress.WorkspaceWithSyncIssuesCount > 0)
            {
                ShowSyncIssuesPanel(progress.WorkspaceWithSyncIssuesCount);
                return;
            }

            ShowUpToDatePanel(progress.WorkspaceProgress.Stage);
        }

        /// <summary>
        /// Each Show method creates its panel on first use, then refreshes the same instance every
        /// tick, so switching views keeps that panel's state.
        /// </summary>
        void ShowDownloadProgressPanel(
            string organizationName, string wkPath, ProgressData progressData)
        {
            if (mDownloadProgressPanel == null)
                mDownloadProgressPanel = new DownloadProgressPanel();

            mDownloadProgressPanel.Refresh(organizationName, wkPath, progressData);

            ReplaceProgressView(mDownloadProgressPanel);
        }

        void ShowUploadProgressPanel(
            string organizationName, string wkPath, UploadStatus uploadStatus)
        {
            if (mUploadProgressPanel == null)
                mUploadProgressPanel = new UploadProgressPanel();

            mUploadProgressPanel.Refresh(organizationName, wkPath, uploadStatus);

            ReplaceProgressView(mUploadProgressPanel);
        }

        void ShowSyncIssuesPanel(int workspacesWithSyncIssuesCount)
        {
            if (mSyncIssuesPanel == null)
                mSyncIssuesPanel = new SyncIssuesPanel(mAppTrayIcon);

            mSyncIssuesPanel.Refresh(workspacesWithSyncIssuesCount);
            ReplaceProgressView(mSyncIssuesPanel);
        }

        void ShowUpToDatePanel(Stage stage)
        {
            if (mUpToDatePanel == null)
                mUpToDatePanel = new UpToDatePanel();

            mUpToDatePanel.Refresh(stage);
            ReplaceProgressView(mUpToDatePanel);
        }

        /// <summary>
        /// The reference check means a tick that keeps the same view only refreshes data and does
        /// not remove and re-add the control. The container holds at most one child at a time.
        /// </summary>
        void ReplaceProgressView(Control control)
        {
            if (mCurrentControl == control)
                return;

            if (mCurrentControl != null)
                mProgressContainerPanel.Children.Remove(mCurrentControl);

            mCurrentControl = control;
            mProgressContainerPanel.Children.Add(control);
        }

        static void UpdateState(
            TextBlock title,
            bool isUpdatingServers,
            bool isUpdatingWorkspaceLists,
            bool isSyncingWorkspaceContent,
            bool isSyncingPaused)
        {
            title.Text = GetHeaderTitleText(
                isUpdatingServers,
                isUpdatingWorkspaceLists,
                isSyncingWorkspaceContent,
                isSyncingPaused);
        }

        /// <summary>
        /// Pause takes precedence over everything else. The content-sync flag only matters while
        /// paused: paused and syncing gives the "processing with pause" suffix, and paused alone
        /// gives "paused". When not paused, updating servers or workspace lists gives the
        /// "refreshing" suffix. Example: servers updating and not paused gives the cloud title, " -
        /// ", and the refreshing text.
        /// </summary>
        static string GetHeaderTitleText(
            bool isUpdatingServers,
            bool isUpdatingWorkspaceLists,
            bool isSyncingWorkspaceContent,
            bool isSyncingPaused)
        {
            if (isSyncingPaused)
            {
                if (isSyncingWorkspaceContent)
                    return CLOUD_DRIVE_TITLE + " - " + PlasticLocalization.GetString(
                        PlasticLocalization.Name.SyncStatusProcessingWithPause);

                return CLOUD_DRIVE_TITLE + " - " + PlasticLocalization.GetString(
                    PlasticLocalization.Name.SyncStatusPaused);
            }

            bool isRefreshing = isUpdatingServers || isUpdatingWorkspaceLists;

            if (isRefreshing)
                return CLOUD_DRIVE_TITLE + " - " + PlasticLocalization.GetString(
                    PlasticLocalization.Name.RefreshingStatus);

            return CLOUD_DRIVE_TITLE;
        }

        void CloseButton_Click(object sender, System.EventArgs e)
        {
            Close();
        }

        void BuildComponentsWithoutSyncStatus(DownloadNewVersionBar downloadNewVersionBar)
        {
            Content = CreateTopPanel(downloadNewVersionBar);
        }

        /// <summary>
        /// The progress container is kept in a field so ReplaceProgressView can swap its single
        /// child.
        /// </summary>
        void BuildComponentsWithSyncStatus(DownloadNewVersionBar downloadNewVersionBar)
        {
            mProgressContainerPanel = new Panel();
            mProgressContainerPanel.Margin = new Thickness(20, 0);

            Content = CreateContentPanel(
                CreateTopPanel(downloadNewVersionBar),
                mProgressContainerPanel,
                CreateButtonsPanel());
        }

        Panel CreateButtonsPanel()
        {
            StackPanel result = new StackPanel();
            result.Orientation = Orientation.Horizontal;
            result.HorizontalAlignment = HorizontalAlignment.Right;
            result.Margin = new Thickness(20);

            mCloseButton = Buttons.CreateButton(PlasticLocalization.GetString(PlasticLocalization.Name.CloseButton));
            mCloseButton.MinWidth = 100;
            // IsCancel makes Escape trigger this button, which closes the dialog.
            mCloseButton.IsCancel = true;

            // Registered through the same catcher that Dispose uses to unset it.
            mEventExceptionsCatcher.SetClickEvent(
                mCloseButton, CloseButton_Click);
            result.Children.Add(mCloseButton);

            return result;
        }

        Panel CreateTopPanel(DownloadNewVersionBar downloadNewVersionBar)
        {
            StackPanel topPanel = new StackPanel();
            topPanel.Children.Add(CreateHeaderPanel(downloadNewVersionBar));
            topPanel.Children.Add(Separators.CreateHorizontalSeparator());
            return topPanel;
        }

        Panel CreateHeaderPanel(DownloadNewVersionBar downloadNewVersionBar)
        {
            DockPanel result = new DockPanel();
            result.Margin = new Thickness(10);

            mTitle = TextBlocks.CreateTextBlock(string.Empty);
            mTitle.FontWeight = Avalonia.Media.FontWeight.DemiBold;
            mTitle.VerticalAlignment = VerticalAlignment.Center;
            mTitle.Margin = new Thickness(10, 0);

            Image icon = Images.CreateImage(PlasticImages.GetImage(PlasticImages.Name.PlasticLogoBanner), IMAGE_SIZE, IMAGE_SIZE);

            // The icon and title go together in one slot of the dock layout and the download bar
            // in another; the null slots are left empty.
            result.AddChildren(null, new Control[] { icon, mTitle }, null, new Control[] { downloadNewVersionBar }, null);
            return result;
        }

        /// <summary>
        /// The middle row sizes to the current progress panel. The top and bottom star rows split
        /// the remaining height equally, so the progress view stays vertically centred as panels of
        /// different heights swap in.
        /// </summary>
        static Panel CreateContentPanel(Panel topPanel, Panel progressContainerPanel, Panel buttonsPanel)
        {
            Grid result = new Grid();

            RowDefinition topRow = new RowDefinition(1, GridUnitType.Star);
            RowDefinition middleRow = new RowDefinition(GridLength.Auto);
            RowDefinition bottomRow = new RowDefinition(1, GridUnitType.Star);

            result.RowDefinitions.Add(topRow);
            result.RowDefinitions.Add(middleRow);
            result.RowDefinitions.Add(bottomRow);

            Grid.SetRow(topPanel, 0);
            Grid.SetRow(progressContainerPanel, 1);
            Grid.SetRow(buttonsPanel, 2);

            result.Children.Add(topPanel);
            result.Children.Add(progressContainerPanel);
            result.Children.Add(buttonsPanel);

            return result;
        }

        TextBlock mTitle;
        Panel mProgressContainerPanel;
        Button mCloseButton;

        Control mCurrentControl;
        UpToDatePanel mUpToDatePanel;
        SyncIssuesPanel mSyncIssuesPanel;
        DownloadProgressPanel mDownloadProgressPanel;
        UploadProgressPanel mUploadProgressPanel;

        /// <summary>
        /// Null whenever no timer is running: before StartTicking, after StopTimer, and for the
        /// whole life of a header-only dialog.
        /// </summary>
        PlasticDispatcherTimer mTimer;

        readonly SyncStatus mSyncStatus;
        readonly IAppTrayIcon mAppTrayIcon;
        readonly DownloadNewVersionBar mDownloadNewVersionBar;
        /// <summary>
        /// Every Set call on this instance has a matching Unset in Dispose.
        /// </summary>
        readonly EventExceptionsCatcher mEventExceptionsCatcher = new EventExceptionsCatcher();

        const string CLOUD_DRIVE_TITLE = "Unity Cloud Drive";
        const string VCS_TRAY_TITLE = "AlvoLia";

        const double IMAGE_SIZE = 22;
        const double DIALOG_WIDTH = 580;
        const double DIALOG_HEIGHT = 300;
        const double DIALOG_HEIGHT_WITHOUT_PROGRESS = 60;
    }
}
