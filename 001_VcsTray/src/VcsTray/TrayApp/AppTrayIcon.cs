/*
 * Runs the tray icon and its native menu. It builds the menu when constructed, starts the drive
 * service when its auto-start settings allow, and on Windows starts the virtual file system
 * service the same way. It also runs the new-version check. After SetupCloudDrive supplies the
 * shared sync state, a 250 ms dispatcher timer repaints the icon and tooltip from SyncStatus and
 * from the monitor's cancellation token, and this class reads a cancelled monitor token as
 * "paused". Menu clicks, organization updates, sync failures and version notifications all end in
 * pause, resume, force-sync, stop or menu-item swaps on the one TrayIcon menu. StopMenuItem_Click
 * and ClearCloudDriveSetupInfo return the object to its pre-setup state, so setup can run again.
 */
using Avalonia;
using Avalonia.Controls;
using AppUiFramework;
using AppUiFramework.Exceptions;
using AppUiFramework.Theme;
using AppUiFramework.Threading;
using Codice.Client.Common;
using Codice.Client.Common.EventTracking;
using Codice.Client.Common.Threading;
using Codice.Client.Common.WebApi;
using Codice.CM.Common;
using Codice.Utils;
using static VcsTray.PingEventLoop;
using PlasticGui.NewVersion;
using PlasticGui;
using PlasticGui.EventTracking;
using PlasticGui.WorkspaceWindow;
using VcsTray.CloudDrive;
using VcsTray.Vfs;
using static PlasticGui.Plastic;
using VcsTray.CloudDrive.Monitoring;
using System.Collections.Concurrent;
using static VcsTray.TrayApp.Activity.ActivityDialog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;

namespace VcsTray.TrayApp
{
    /// <summary>
    /// Implements four callback interfaces so the drive monitor, sync error reporting, the activity
    /// dialog and the version logic can call back into the tray. OnOrganizationsUpdated and the
    /// resume and pause paths move their menu work onto the UI thread through PlasticDispatcher or
    /// GUIActionRunner. The version notification methods edit the menu directly.
    /// </summary>
    internal class AppTrayIcon :
        IOrganizationsUpdateListener,
        ISyncErrorListener,
        IAppTrayIcon,
        NewVersionNotificationLogic.IPushNotification
    {
        /// <summary>
        /// Stores the dependencies, builds the menu, optionally auto-starts services, then wires
        /// and starts the version updater. The drive start is not awaited, so the constructor
        /// returns while setup goes on; StartCloudDriveAsync catches its own exceptions.
        /// </summary>
        internal AppTrayIcon(
            Application application,
            PlasticWebRestApi restApi,
            WindowHandler windowHandler,
            NewVersionNotificationLogic.IApplicationCloser applicationCloser,
            VcsTrayArguments args,
            string[] startupArgs,
            TraceTimer.Span startupTimer,
            UnityCloudDriveConfig cloudDriveConfig,
            string configFilePath,
            IServiceLifecycleListener serviceLifecycleListener)
        {
            mRestApi = restApi;
            mWindowHandler = windowHandler;
            mArgs = args;
            // A null argument array becomes empty, so later starts from menu clicks can pass
            // mStartupArgs without null checks.
            mStartupArgs = startupArgs ?? Array.Empty<string>();
            mStartupTimer = startupTimer;
            mCloudDriveConfig = cloudDriveConfig;
            mConfigFilePath = configFilePath;
            mServiceLifecycleListener = serviceLifecycleListener;

            // Resolved once here; used when opening workspaces from links.
            mDefaultCloudAlias = restApi.GetDefaultCloudAlias();

            // Must run before the auto-start checks below, because StartCloudDriveAsync writes to
            // mSetupCloudDriveMenuItem and StartPlasticFs writes to
            // mToggleVirtualFileSystemMenuItem, and BuildMenu creates both items.
            BuildComponents(application);

            // Both conditions are required. The token file decides whether BuildMenu created the
            // setup item at all, and the auto-start flag is turned on by SetupCloudDrive and off
            // by StopMenuItem_Click.
            if (EnableCloudDriveTokenExists() &&
                CloudDriveAutoStart.IsEnabled())
                StartCloudDriveAsync(mStartupArgs, mArgs);

            // The toggle item is only built on Windows, so this platform check also ensures
            // StartPlasticFs has a menu item to update.
            if (PlatformIdentifier.IsWindows() &&
                PlasticFsAutoStart.IsEnabled())
                StartPlasticFs(mStartupArgs);

            mNewVersionUpdater = new NewVersionUpdater(
                restApi, PlasticTimerBuilder.Get());

            // Where auto upgrade is not supported the bar stays null and is passed as null to the
            // notification logic, the activity dialog and Dispose.
            if (NewVersionNotificationLogic.IsAutoUpgradeSupported())
                mDownloadNewVersionBar = new DownloadNewVersionBar();

            // Passing this as the push-notification target means the version logic changes the
            // menu through ShowForUpdate, ShowForInstall and Hide below.
            mNewVersionNotificationLogic = new NewVersionNotificationLogic(
                this,
                mDownloadNewVersionBar,
                applicationCloser,
                mNewVersionUpdater,
                NewVersionNotificationLogic.AppToStartAfterUpgrade.AppTrayIcon,
                DownloadTask.Get());

            // Started last, once the notification logic is wired to the updater.
            mNewVersionUpdater.Start();
        }

        /// <summary>
        /// Receives the shared sync state and completes the tray side of setup. It stores the
        /// shared objects, starts the icon timer, creates the monitor and swaps the setup menu item
        /// for the drive submenu. From here until ClearCloudDriveSetupInfo nulls the same fields,
        /// IsCloudDriveSetupCompleted returns true.
        /// </summary>
        internal void SetupCloudDrive(
            ConcurrentDictionary<string, WorkspacesServerInfo> indexedServerInfos,
            string cloudDrivePath,
            bool isSyncingPaused,
            TimeSpan updateOrganizationsPeriod,
            TimeSpan updateWorkspaceListPeriod,
            TimeSpan updateWorkspaceContentPeriod,
            SemaphoreSlim workspacesSyncThrottle,
            CancellationTokenSource appCancellationTokenSource)
        {
            mIndexedServerInfos = indexedServerInfos;
            mAppCancellationTokenSource = appCancellationTokenSource;
            mWorkspacesSyncThrottle = workspacesSyncThrottle;

            // Seeded with the persisted paused flag so the tooltip and dialogs start in the right
            // state.
            mSyncStatus = new SyncStatus(isSyncingPaused);

            // Each tick reads SyncStatus and the monitor again, so activity or pause changes reach
            // the icon within about a quarter of a second.
            mUpdateIconStateTimer = new PlasticDispatcherTimer(250);
            // Registered through the exceptions catcher so that Dispose and
            // ClearCloudDriveSetupInfo can unregister the same handler.
            mEventExceptionsCatcher.SetTickEvent(
                mUpdateIconStateTimer,
                UpdateIconStateTimer_Tick);
            mUpdateIconStateTimer.Start();

            // This instance is passed twice, as the organizations listener and as the sync error
            // listener. The monitor's own GetCancellationToken, separate from the app token passed
            // here, is what the rest of this class reads as the paused flag.
            mMonitorCloudDrive = new MonitorCloudDrive(
                indexedServerInfos,
                updateOrganizationsPeriod,
                updateWorkspaceListPeriod,
                updateWorkspaceContentPeriod,
                mSyncStatus,
                cloudDrivePath,
                mRestApi,
                this,
                this,
                mWorkspacesSyncThrottle,
                mAppCancellationTokenSource.Token);

            // IsCloudDriveSetupCompleted also needs this path to be non-empty.
            mCloudDrivePath = cloudDrivePath;

            // Queued to the dispatcher because it edits menu items. mOrganizations is read when
            // the lambda runs and may still be the empty initial list; an empty list gives the
            // cloud link item an empty submenu, which OnOrganizationsUpdated replaces once a
            // different list arrives.
            PlasticDispatcher.InvokeAsync(() =>
            {
                BuildCloudDriveComponents(
                    mOrganizations,
                    IsSyncingWorkspaceContent(mSyncStatus),
                    isSyncingPaused);
            });

            // Records that the drive should start by itself on the next launch, which the
            // constructor checks.
            CloudDriveAutoStart.SetEnabled(mCloudDriveConfig, mConfigFilePath, true);
        }

        /// <summary>
        /// A non-null service means the drive was already started or is starting, so a repeated
        /// call returns at once.
        /// </summary>
        internal async Task StartCloudDriveIfNeededAsync(string[] argArray, VcsTrayArguments args)
        {
            if (mCloudDriveService != null)
                return;

            if (!EnableCloudDriveTokenExists())
            {
                // Create the token file so the app will try to start from now on
                File.Create(ConfigFileLocation.GetConfigFilePath(ENABLE_CLOUD_DRIVE_TOKEN_FILE)).Dispose();
                // And rebuild the tray menu so we can show the button
                BuildSetupCloudDriveMenuItem();
            }

            // Runs whether or not the token already existed, so the first request both adds the
            // menu entry and starts setup.
            await StartCloudDriveAsync(argArray, args);
        }

        /// <summary>
        /// A live service means the file system is already running, so only a null field leads to a
        /// start.
        /// </summary>
        internal void StartPlasticFsIfNeeded(string[] args)
        {
            if (mPlasticFsService != null)
                return;
            StartPlasticFs(args);
        }

        /// <summary>
        /// Returns without doing anything before setup completes or after the app token is
        /// cancelled. An empty organization skips the sync itself but still reaches the resume step
        /// below.
        /// </summary>
        internal async Task ForceSyncWorskspaceAsync(
            string organization,
            RepId workspaceId)
        {
            if (!IsCloudDriveSetupCompleted())
                return;

            if (mAppCancellationTokenSource.Token.IsCancellationRequested)
                return;

            if (!string.IsNullOrEmpty(organization))
            {
                await ForceSyncOperations.ForceSyncWorskspaceAsync(
                    organization,
                    workspaceId,
                    mIndexedServerInfos,
                    mSyncStatus,
                    mCloudDrivePath,
                    this,
                    mWorkspacesSyncThrottle,
                    mAppCancellationTokenSource.Token);
            }

            // A running monitor needs no resume. A paused one is restarted, so forcing a sync also
            // ends a pause.
            if (!mMonitorCloudDrive.GetCancellationToken().IsCancellationRequested)
                return;

            await ResumeSyncingAsync(false);
        }

        /// <summary>
        /// When the monitor is running, the workspace is synced and opened. When it is paused, the
        /// user is asked: No opens the local folder without syncing and keeps the pause, while Yes
        /// syncs, opens and then resumes.
        /// </summary>
        internal async Task OpenWorkspaceFromLinkAsync(CloudDriveLink.Workspace workspace)
        {
            if (!IsCloudDriveSetupCompleted())
                return;

            if (mAppCancellationTokenSource.Token.IsCancellationRequested)
                return;

            if (!mMonitorCloudDrive.GetCancellationToken().IsCancellationRequested)
            {
                await OpenCloudDriveFolder.FromOpenWorkspaceLinkWithSync(
                    workspace,
                    mIndexedServerInfos,
                    mCloudDrivePath,
                    mDefaultCloudAlias,
                    mSyncStatus,
                    this,
                    mWorkspacesSyncThrottle,
                    mAppCancellationTokenSource.Token);
                return;
            }

            if (!UserWantsToResumeSyncing(workspace.WorkspaceName))
            {
                OpenCloudDriveFolder.FromOpenWorkspaceLinkWithoutSync(
                    workspace,
                    mCloudDrivePath);
                return;
            }

            await OpenCloudDriveFolder.FromOpenWorkspaceLinkWithSync(
                workspace,
                mIndexedServerInfos,
                mCloudDrivePath,
                mDefaultCloudAlias,
                mSyncStatus,
                this,
                mWorkspacesSyncThrottle,
                mAppCancellationTokenSource.Token);

            // The resume comes after the workspace is opened, so the linked workspace is synced
            // even if restarting the monitor then fails.
            await ResumeSyncingAsync(false);
        }

        /// <summary>
        /// Restarts the monitor. Only if that succeeds does it clear the paused flag in the config
        /// file and in SyncStatus and relabel the item "Pause syncing". sendFeatureUseEvent is true
        /// only for the explicit menu click in PauseSyncingMenuItem_Click; internal resumes pass
        /// false.
        /// </summary>
        internal async Task ResumeSyncingAsync(bool sendFeatureUseEvent)
        {
            if (sendFeatureUseEvent)
            {
                TrackFeatureUseEvent.For(
                    GetEventCloudOrganization.Default(),
                    "resume syncing");
            }

            // When StartAsync reports failure, nothing is persisted. The item is re-enabled and
            // the icon stays in the paused state, so the user can click again.
            if (!await mMonitorCloudDrive.StartAsync())
            {
                GUIActionRunner.RunGuiAction(delegate
                {
                    // The null check covers a resume that runs before the queued
                    // BuildCloudDriveComponents has created the drive submenu.
                    if (mPauseSyncingMenuItem != null)
                        mPauseSyncingMenuItem.IsEnabled = true;

                    UpdateTrayIconState(
                        mTrayIcon,
                        true,
                        IsSyncingWorkspaceContent(mSyncStatus),
                        IsUpgradeAvailable(mTrayIcon.Menu.Items),
                        true);
                });
                return;
            }

            // The config is written before the in-memory state flips, in the same order as
            // PauseSyncingAsync.
            UpdateIsSyncingPausedOnConfig(false, mConfigFilePath);
            mSyncStatus.SetPausedState(false);

            GUIActionRunner.RunGuiAction(delegate
            {
                if (mPauseSyncingMenuItem != null)
                {
                    mPauseSyncingMenuItem.IsEnabled = true;
                    mPauseSyncingMenuItem.Header = PAUSE_SYNC_MENU_ITEM_HEADER;
                }

                UpdateTrayIconState(
                    mTrayIcon,
                    true,
                    IsSyncingWorkspaceContent(mSyncStatus),
                    IsUpgradeAvailable(mTrayIcon.Menu.Items),
                    false);
            });
        }

        /// <summary>
        /// Unhooks every click handler registered through the exceptions catcher, then disposes the
        /// version components.
        /// </summary>
        internal void Dispose()
        {
            mEventExceptionsCatcher.UnsetClickEvent(
                mSetupCloudDriveMenuItem, SetupCloudDriveMenuItem_Click);
            mEventExceptionsCatcher.UnsetClickEvent(
                mToggleVirtualFileSystemMenuItem, ToggleVirtualFileSystemMenuItem_Click);
            mEventExceptionsCatcher.UnsetClickEvent(
                mUpdateVersionMenuItem, UpdateVersion_Click);
            mEventExceptionsCatcher.UnsetClickEvent(
                mInstallVersionMenuItem, InstallVersion_Click);
            mEventExceptionsCatcher.UnsetClickEvent(
                mCheckForUpdatesMenuItem, CheckForUpdates_Click);
            mEventExceptionsCatcher.UnsetClickEvent(
                mAboutMenuItem, AboutMenuItem_Click);
            mEventExceptionsCatcher.UnsetClickEvent(
                mQuitMenuItem, QuitMenuItem_Click);
            mEventExceptionsCatcher.UnsetClickEvent(
                mOpenFolderMenuItem, OpenFolderMenuItem_Click);
            mEventExceptionsCatcher.UnsetClickEvent(
                mViewSyncIssuesMenuItem, ViewSyncIssuesMenuItem_Click);
            mEventExceptionsCatcher.UnsetClickEvent(
                mShowActivityMenuItem, ShowActivityMenuItem_Click);
            mEventExceptionsCatcher.UnsetClickEvent(
                mForceSyncNowMenuItem, ForceSyncNowMenuItem_Click);
            mEventExceptionsCatcher.UnsetClickEvent(
                mPauseSyncingMenuItem, PauseSyncingMenuItem_Click);
            mEventExceptionsCatcher.UnsetClickEvent(
                mStopMenuItem, StopMenuItem_Click);

            // The cloud link item can carry a submenu whose entries also hold handlers, so it goes
            // through its own teardown.
            if (mOpenUnityCloudMenuItem != null)
                DisposeOpenUnityCloudMenu(mOpenUnityCloudMenuItem);

            if (mDownloadNewVersionBar != null)
                mDownloadNewVersionBar.Dispose();

            // The cast to IDisposable is needed because the field is typed as the updater
            // interface.
            mNewVersionNotificationLogic.Dispose();
            ((IDisposable)mNewVersionUpdater).Dispose();

            // The timer is null if the drive was never set up, or if ClearCloudDriveSetupInfo
            // already stopped and dropped it.
            if (mUpdateIconStateTimer == null)
                return;

            mUpdateIconStateTimer.Stop();
            mEventExceptionsCatcher.UnsetTickEvent(
                mUpdateIconStateTimer, UpdateIconStateTimer_Tick);            
        }

        /// <summary>
        /// Running means a drive service object exists, and paused comes from the monitor token.
        /// The upgrade badge is read back from which item holds the version slot.
        /// </summary>
        void UpdateIconStateTimer_Tick(object sender, EventArgs e)
        {
            UpdateTrayIconState(
                mTrayIcon,
                mCloudDriveService != null,
                IsSyncingWorkspaceContent(mSyncStatus),
                IsUpgradeAvailable(mTrayIcon.Menu.Items),
                IsSyncingPaused(mMonitorCloudDrive));
        }

        /// <summary>
        /// Called with the current organization list. A list with the same names in the same order
        /// is ignored. Otherwise the stored list is swapped and the cloud link item is rebuilt on
        /// the dispatcher. Example: going from [a] to [a, b] turns the single clickable item into a
        /// submenu with two entries.
        /// </summary>
        void IOrganizationsUpdateListener.OnOrganizationsUpdated(
            List<string> organizations)
        {
            if (mOrganizations.SequenceEqual(organizations))
                return;

            mOrganizations = organizations;

            PlasticDispatcher.InvokeAsync(() =>
            {
                // Handlers on the old item and on its submenu entries are removed before the item
                // leaves the menu.
                DisposeOpenUnityCloudMenu(mOpenUnityCloudMenuItem);

                NativeMenuItem newOpenUnityCloudMenuItem =
                    BuildOpenUnityCloudMenuItem(mOrganizations);

                // Replaced at the old item's index, so the drive submenu keeps its order.
                ReplaceMenuItem(
                    mCloudDriveMenuItem.Menu,
                    mOpenUnityCloudMenuItem,
                    newOpenUnityCloudMenuItem);

                // The field is updated inside the dispatcher lambda so the next update tears down
                // the item that is actually shown.
                mOpenUnityCloudMenuItem = newOpenUnityCloudMenuItem;
            });
        }

        /// <summary>
        /// A sync failure pauses syncing without a feature event. The pause starts first and is
        /// awaited last, so the error dialog is shown while the monitor stops.
        /// </summary>
        async Task ISyncErrorListener.OnSyncFailedAsync(
            Exception ex)
        {
            Task pauseTask = PauseSyncingAsync(false);

            await PlasticDispatcher.InvokeAsync(
                () => ExceptionsHandler.DisplayException(ex));

            await pauseTask;
        }

        void IAppTrayIcon.ViewSyncIssues()
        {
            // The flag is true once more than one organization is known; for example, two
            // organizations give true.
            ViewSyncIssues(
                mWindowHandler,
                mSyncStatus,
                mOrganizations.Count > 1);
        }

        /// <summary>
        /// The update, install and check-for-updates items share one menu slot. The update item
        /// takes the place of whichever of the other two is found first, and the icon gets the
        /// upgrade badge.
        /// </summary>
        void NewVersionNotificationLogic.IPushNotification.ShowForUpdate()
        {
            ReplaceMenuItem(
                mTrayIcon.Menu,
                mInstallVersionMenuItem,
                mCheckForUpdatesMenuItem,
                mUpdateVersionMenuItem);

            UpdateTrayIconState(mTrayIcon, mCloudDriveService != null,
                IsSyncingWorkspaceContent(mSyncStatus), true,
                IsSyncingPaused(mMonitorCloudDrive));
        }

        void NewVersionNotificationLogic.IPushNotification.ShowForInstall(
            Action installNewVersionAction)
        {
            // Kept for InstallVersion_Click, which runs this callback when the install item is
            // clicked.
            mInstallNewVersion = installNewVersionAction;

            ReplaceMenuItem(
                mTrayIcon.Menu,
                mUpdateVersionMenuItem,
                mCheckForUpdatesMenuItem,
                mInstallVersionMenuItem);

            UpdateTrayIconState(mTrayIcon, mCloudDriveService != null,
                IsSyncingWorkspaceContent(mSyncStatus), true,
                IsSyncingPaused(mMonitorCloudDrive));
        }

        void NewVersionNotificationLogic.IPushNotification.Hide()
        {
            // Restores the check-for-updates item in the shared slot and clears the upgrade badge.
            ReplaceMenuItem(
                mTrayIcon.Menu,
                mUpdateVersionMenuItem,
                mInstallVersionMenuItem,
                mCheckForUpdatesMenuItem);

            UpdateTrayIconState(mTrayIcon, mCloudDriveService != null,
                IsSyncingWorkspaceContent(mSyncStatus), false,
                IsSyncingPaused(mMonitorCloudDrive));
        }

        void NewVersionNotificationLogic.IPushNotification.NotifyDownloadNewVersionStarted()
        {
            // Passes the download bar, which is null where auto upgrade is unsupported, to the
            // activity dialog.
            ShowActivityDialog(
                mWindowHandler,
                mDownloadNewVersionBar,
                this,
                mSyncStatus);
        }

        /// <summary>
        /// An async void handler is not awaited by its caller, so exceptions are caught here and
        /// handed to the global handler.
        /// </summary>
        async void SetupCloudDriveMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                await StartCloudDriveAsync(mStartupArgs, mArgs);
            }
            catch (Exception ex)
            {
                ExceptionsHandler.HandleException(ex);
            }
        }

        async void ToggleVirtualFileSystemMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                // With no service the click starts the file system; otherwise it stops it and
                // awaits the stop.
                if (mPlasticFsService == null)
                {
                    StartPlasticFs(mStartupArgs);
                    return;
                }

                await StopPlasticFsAsync();
            }
            catch (Exception ex)
            {
                ExceptionsHandler.HandleException(ex);
            }
        }

        void OpenFolderMenuItem_Click(object sender, EventArgs args)
        {
            OpenCloudDriveFolder.FromAppTrayIcon(mCloudDrivePath);
        }

        void InstallVersion_Click(object sender, EventArgs e)
        {
            TrackFeatureUseEvent.For(
                GetEventCloudOrganization.Default(),
                "install new version click");

            // mInstallNewVersion is the callback stored by ShowForInstall, the only path that puts
            // this item into the menu.
            mInstallNewVersion.Invoke();
        }

        /// <summary>
        /// Stops the drive service and the monitor together, but waits at most 15 seconds. It then
        /// stops the file system on a worker thread and closes the application on the dispatcher.
        /// </summary>
        async void QuitMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                if (mCloudDriveService != null)
                {
                    Task stopCloudDriveTask = mCloudDriveService.StopAsync();
                    // The monitor only exists after SetupCloudDrive, so a service still in setup
                    // is stopped alone.
                    if (mMonitorCloudDrive != null)
                    {
                        stopCloudDriveTask = Task.WhenAll(
                            mMonitorCloudDrive.StopAsync(),
                            stopCloudDriveTask);
                    }

                    // WhenAny with a delay acts as a timeout: if the stop has not finished after
                    // 15 s, quitting goes on and the stop task keeps running.
                    await Task.WhenAny(stopCloudDriveTask, Task.Delay(TimeSpan.FromSeconds(15)));
                }

                if (mPlasticFsService != null)
                {
                    // Stop is synchronous, so it runs on a thread-pool thread to keep the UI
                    // thread free.
                    await Task.Run(() => mPlasticFsService.Stop());
                    mPlasticFsService = null;
                }

                await PlasticDispatcher.InvokeAsync(
                    ((IWindowHandler)mWindowHandler).CloseApplication);
            }
            catch (Exception ex)
            {
                ExceptionsHandler.HandleException(ex);
            }
        }

        /// <summary>
        /// Records the feature use and opens the new-version window with the shared updater and
        /// notification logic.
        /// </summary>
        void CheckForUpdates_Click(object sender, EventArgs e)
        {
            TrackFeatureUseEvent.For(
                GetEventCloudOrganization.Default(),
                "check for updates click");

            ((IWindowHandler)mWindowHandler).LaunchNewVersionWindow(
                mNewVersionNotificationLogic, mNewVersionUpdater);
        }

        /// <summary>
        /// With one organization, the plain item was clicked. With several, the clicked submenu
        /// entry's header is the organization name set in BuildOpenUnityCloudMenuItem.
        /// </summary>
        void OpenUnityCloud_Click(object sender, EventArgs e)
        {
            string organization = mOrganizations.Count == 1 ?
                mOrganizations[0] :
                ((NativeMenuItem)sender).Header;

            // The header text is resolved to a server, and the organization name is parsed back
            // from it; that parsed name, not the header, goes into the event and the dashboard
            // link.
            string server = API.ResolveServerFromUserInput(organization);
            string realOrganizationName = ServerOrganizationParser.GetOrganizationFromServer(server);

            TrackFeatureUseEvent.For(
                GetCloudOrganization.FromOrganizationInfo(
                    realOrganizationName, server, true),
                "open unity cloud");

            OpenBrowser.TryOpen(UnityUrl.UnityDashboard.CloudDrive.GetWorkspaces(realOrganizationName));
        }

        void AboutMenuItem_Click(object sender, EventArgs e)
        {
            TrackFeatureUseEvent.For(
                GetEventCloudOrganization.Default(),
                "about");

            ((IWindowHandler)mWindowHandler).LaunchAboutWindow();
        }

        void ViewSyncIssuesMenuItem_Click(object sender, EventArgs args)
        {
            ViewSyncIssues(
                mWindowHandler,
                mSyncStatus,
                mOrganizations.Count > 1);
        }

        void ShowActivityMenuItem_Click(object sender, EventArgs args)
        {
            ShowActivityDialog(mWindowHandler, mDownloadNewVersionBar, this, mSyncStatus);
        }

        /// <summary>
        /// Shows the busy icon right away, before the sync starts, keeping the current paused state
        /// in the tooltip.
        /// </summary>
        async void ForceSyncNowMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                UpdateTrayIconState(
                    mTrayIcon,
                    true,
                    true,
                    IsUpgradeAvailable(mTrayIcon.Menu.Items),
                    mMonitorCloudDrive.GetCancellationToken().IsCancellationRequested);

                await mMonitorCloudDrive.ForceSyncAsync();

                // As in ForceSyncWorskspaceAsync, a forced sync while paused is followed by a
                // resume.
                if (!mMonitorCloudDrive.GetCancellationToken().IsCancellationRequested)
                    return;

                await ResumeSyncingAsync(false);
            }
            catch (Exception ex)
            {
                ExceptionsHandler.HandleException(ex);
            }
        }

        /// <summary>
        /// The item stays disabled while the work runs; ResumeSyncingAsync and PauseSyncingAsync
        /// re-enable it on the UI thread. A cancelled monitor token means syncing is paused, so the
        /// click resumes.
        /// </summary>
        async void PauseSyncingMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                mPauseSyncingMenuItem.IsEnabled = false;

                if (mMonitorCloudDrive.GetCancellationToken().IsCancellationRequested)
                {
                    await ResumeSyncingAsync(true);
                    return;
                }

                await PauseSyncingAsync(true);
            }
            catch (Exception ex)
            {
                ExceptionsHandler.HandleException(ex);
            }
        }

        /// <summary>
        /// Same action as the check-for-updates item: records the click and opens the new-version
        /// window.
        /// </summary>
        void UpdateVersion_Click(object sender, EventArgs e)
        {
            TrackFeatureUseEvent.For(
                GetEventCloudOrganization.Default(),
                "update version click");

            ((IWindowHandler)mWindowHandler).LaunchNewVersionWindow(
                mNewVersionNotificationLogic, mNewVersionUpdater);
        }

        /// <summary>
        /// Stops the monitor and the service with the same 15-second cap used when quitting, then
        /// turns off auto-start. The finally block runs even on failure: it swaps the drive submenu
        /// back to the setup item and drops all setup state and the service, so the next setup
        /// click builds everything again.
        /// </summary>
        async void StopMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                TrackFeatureUseEvent.For(
                    GetEventCloudOrganization.Default(),
                    "quit");

                Task stopCloudDriveTask = Task.WhenAll(
                    mMonitorCloudDrive.StopAsync(),
                    mCloudDriveService.StopAsync());

                await Task.WhenAny(stopCloudDriveTask, Task.Delay(TimeSpan.FromSeconds(15)));

                // Reached only if the stop did not throw, so a failed stop leaves auto-start on.
                CloudDriveAutoStart.SetEnabled(mCloudDriveConfig, mConfigFilePath, false);
            }
            catch (Exception ex)
            {
                ExceptionsHandler.HandleException(ex);
            }
            finally
            {
                ReplaceMenuItem(
                    mTrayIcon.Menu,
                    mCloudDriveMenuItem,
                    mSetupCloudDriveMenuItem);

                // Nulls the fields IsCloudDriveSetupCompleted checks, so link and force-sync
                // requests do nothing until the next SetupCloudDrive.
                ClearCloudDriveSetupInfo();

                // Cleared last, so StartCloudDriveAsync creates a new service next time instead of
                // reusing the stopped one.
                mCloudDriveService = null;
            }
        }

        /// <summary>
        /// Starts stopping the monitor first and persists paused=true to the config and SyncStatus
        /// while it stops. Then it waits and relabels the item "Resume syncing".
        /// </summary>
        async Task PauseSyncingAsync(bool sendFeatureUseEvent)
        {
            Task stopMonitorTask = mMonitorCloudDrive.StopAsync();

            if (sendFeatureUseEvent)
            {        
                TrackFeatureUseEvent.For(
                    GetEventCloudOrganization.Default(),
                    "pause syncing");
            }

            UpdateIsSyncingPausedOnConfig(true, mConfigFilePath);
            mSyncStatus.SetPausedState(true);

            await stopMonitorTask;

            GUIActionRunner.RunGuiAction(delegate
            {
                mPauseSyncingMenuItem.IsEnabled = true;
                mPauseSyncingMenuItem.Header = RESUME_SYNC_MENU_ITEM_HEADER;

                UpdateTrayIconState(
                    mTrayIcon,
                    true,
                    IsSyncingWorkspaceContent(mSyncStatus),
                    IsUpgradeAvailable(mTrayIcon.Menu.Items),
                    true);
            });
        }

        /// <summary>
        /// True only when every field SetupCloudDrive assigns is present; an empty path counts as
        /// missing.
        /// </summary>
        bool IsCloudDriveSetupCompleted()
        {
            return mIndexedServerInfos != null &&
                   mAppCancellationTokenSource != null &&
                   mWorkspacesSyncThrottle != null &&
                   mMonitorCloudDrive != null &&
                   mSyncStatus != null &&
                   !string.IsNullOrEmpty(mCloudDrivePath);
        }

        /// <summary>
        /// BuildOpenUnityCloudMenuItem hooks the item itself for one organization and the submenu
        /// entries otherwise, so both are unhooked here.
        /// </summary>
        void DisposeOpenUnityCloudMenu(NativeMenuItem openUnityCloudMenuItem)
        {
            mEventExceptionsCatcher.UnsetClickEvent(
                openUnityCloudMenuItem, OpenUnityCloud_Click);

            if (openUnityCloudMenuItem.Menu == null)
                return;

            // Each entry is read as a NativeMenuItem; this submenu only ever holds organization
            // items built in BuildOpenUnityCloudMenuItem.
            foreach (NativeMenuItem organizationMenuItem in openUnityCloudMenuItem.Menu.Items)
            {
                mEventExceptionsCatcher.UnsetClickEvent(
                    organizationMenuItem, OpenUnityCloud_Click);
            }
        }

        /// <summary>
        /// Resets everything SetupCloudDrive set, so a later setup starts fresh. Organizations and
        /// the drive menu item are kept.
        /// </summary>
        void ClearCloudDriveSetupInfo()
        {
            mIndexedServerInfos = null;
            mAppCancellationTokenSource = null;
            mWorkspacesSyncThrottle = null;
            mSyncStatus = null;

            // The timer is stopped and unhooked before the field is dropped, because Dispose skips
            // timer cleanup once the field is null.
            mUpdateIconStateTimer.Stop();
            mEventExceptionsCatcher.UnsetTickEvent(
                mUpdateIconStateTimer, UpdateIconStateTimer_Tick);
            mUpdateIconStateTimer = null;

            mMonitorCloudDrive = null;
            mCloudDrivePath = null;
        }

        /// <summary>
        /// Upgrade state is read from the menu itself: if the update or install item holds the
        /// version slot, an upgrade is pending.
        /// </summary>
        bool IsUpgradeAvailable(IList<NativeMenuItemBase> menuItems)
        {
            return menuItems.Contains(mUpdateVersionMenuItem) ||
                   menuItems.Contains(mInstallVersionMenuItem);
        }

        /// <summary>
        /// Reads the config file and writes it back only when the stored flag differs, so repeated
        /// pauses or resumes do not rewrite the file.
        /// </summary>
        static void UpdateIsSyncingPausedOnConfig(bool bIsSyncingPaused, string configFilePath)
        {
            UnityCloudDriveConfig config =
                ParseUnityCloudDriveConfig.FromFile(configFilePath);

            if (config.IsSyncingPaused == bIsSyncingPaused)
                return;

            config.IsSyncingPaused = bIsSyncingPaused;
            ParseUnityCloudDriveConfig.ToFile(config, configFilePath);
        }

        /// <summary>
        /// Swaps an item at the same index so the menu order is kept.
        /// </summary>
        static void ReplaceMenuItem(NativeMenu menu, NativeMenuItem oldItem, NativeMenuItem newItem)
        {
            int index = menu.Items.IndexOf(oldItem);
            menu.Items[index] = newItem;
        }

        /// <summary>
        /// Used for the version slot, which holds one of the update, install or check items. It
        /// looks up either of the two possible current items and replaces it. If neither is present
        /// nothing changes; for example, Hide while the check item is already showing finds neither
        /// and returns.
        /// </summary>
        static void ReplaceMenuItem(
            NativeMenu menu,
            NativeMenuItem oldItem1,
            NativeMenuItem oldItem2,
            NativeMenuItem newItem)
        {
            int index = menu.Items.IndexOf(oldItem1);

            if (index == -1)
                index = menu.Items.IndexOf(oldItem2);

            if (index == -1)
                return;

            menu.Items[index] = newItem;
        }

        /// <summary>
        /// Records the feature use, then opens the activity dialog with the download bar and sync
        /// status.
        /// </summary>
        static void ShowActivityDialog(
            IWindowHandler windowHandler,
            DownloadNewVersionBar downloadNewVersionBar,
            IAppTrayIcon appTrayIcon,
            SyncStatus syncStatus)
        {
            TrackFeatureUseEvent.For(
                GetEventCloudOrganization.Default(),
                "show activity");

            windowHandler.ShowActivityDialog(
                downloadNewVersionBar,
                appTrayIcon,
                syncStatus);
        }

        /// <summary>
        /// The icon changes only with activity and upgrade state. The running and paused flags
        /// affect only the tooltip. The third icon argument is always true here.
        /// </summary>
        static void UpdateTrayIconState(
            TrayIcon trayIcon,
            bool isCloudDriveRunning,
            bool isSyncingWorkspaceContent,
            bool isUpgradeAvailable,
            bool isSyncingPaused)
        {
            trayIcon.Icon = PlasticImages.GetCloudDriveTrayIcon(
                isSyncingWorkspaceContent,
                isUpgradeAvailable,
                true);

            trayIcon.ToolTipText = GetToolTipText(
                GetAboutDialogData.PlasticSCMVersion(),
                isCloudDriveRunning,
                isSyncingWorkspaceContent,
                isSyncingPaused);
        }

        static void ViewSyncIssues(
            IWindowHandler windowHandler,
            SyncStatus syncStatus,
            bool hasMultipleOrganizations)
        {
            TrackFeatureUseEvent.For(
                GetEventCloudOrganization.Default(),
                "view sync issues");

            windowHandler.LaunchViewSyncIssuesDialog(
                syncStatus, hasMultipleOrganizations);
        }

        /// <summary>
        /// When the drive is not running, the tooltip is just the title and version. When it is
        /// running, a second line adds the drive header and a status from GetSyncStatusString.
        /// </summary>
        static string GetToolTipText(
            string version,
            bool isCloudDriveRunning,
            bool isSyncingWorkspaceContent,
            bool isSyncingPaused)
        {
            if (!isCloudDriveRunning)
                return VCS_TRAY_TITLE + " " + version;

            return VCS_TRAY_TITLE + " " + version +
                Environment.NewLine +
                CLOUD_DRIVE_MENU_ITEM_HEADER + " " + GetSyncStatusString(
                    isSyncingWorkspaceContent,
                    isSyncingPaused);
        }

        /// <summary>
        /// Two flags give four strings. Paused is checked first, so paused with activity shows the
        /// paused-with-activity text, not the plain syncing text.
        /// </summary>
        static string GetSyncStatusString(bool isSyncingWorkspaceContent, bool isSyncingPaused)
        {
            if (isSyncingPaused)
                return (isSyncingWorkspaceContent) ?
                    PlasticLocalization.GetString(PlasticLocalization.Name.CloudDriveSyncPausedWithActivity) :
                    PlasticLocalization.GetString(PlasticLocalization.Name.CloudDriveSyncPausedIdle);

            return isSyncingWorkspaceContent ?
                PlasticLocalization.GetString(PlasticLocalization.Name.CloudDriveSyncingActivity) :
                PlasticLocalization.GetString(PlasticLocalization.Name.CloudDriveSyncingIdle);
        }

        /// <summary>
        /// A null monitor, before setup or after a stop, reads as not paused.
        /// </summary>
        static bool IsSyncingPaused(MonitorCloudDrive monitorCloudDrive)
        {
            if (monitorCloudDrive == null)
                return false;

            return monitorCloudDrive.GetCancellationToken().IsCancellationRequested;
        }

        /// <summary>
        /// A null status outside setup reads as idle.
        /// </summary>
        static bool IsSyncingWorkspaceContent(SyncStatus syncStatus)
        {
            if (syncStatus == null)
                return false;

            return syncStatus.IsSyncingWorkspaceContent();
        }

        /// <summary>
        /// Used when the token file is created at runtime. The setup item goes to the top, and a
        /// separator is added before check-for-updates if the item above it is not one already.
        /// Example: on a non-Windows menu [Check, About, -, Quit] this gives [Setup, -, Check,
        /// About, -, Quit].
        /// </summary>
        void BuildSetupCloudDriveMenuItem()
        {
            mSetupCloudDriveMenuItem = new NativeMenuItem(SETUP_CLOUD_DRIVE_MENU_ITEM_HEADER);
            mEventExceptionsCatcher.SetClickEvent(mSetupCloudDriveMenuItem, SetupCloudDriveMenuItem_Click);

            mTrayIcon.Menu.Items.Insert(0, mSetupCloudDriveMenuItem);
            EnsureMenuSeparatorBeforeUpdateSectionIfNeeded(mTrayIcon.Menu, mCheckForUpdatesMenuItem);
        }

        /// <summary>
        /// Marks the icon as a template image on macOS and registers it with the application as its
        /// only tray icon.
        /// </summary>
        void BuildComponents(Application application)
        {
            mTrayIcon = new TrayIcon();
            MacOSProperties.SetIsTemplateIcon(mTrayIcon, true);
            mTrayIcon.Menu = BuildMenu();

            TrayIcon.SetIcons(application, new TrayIcons { mTrayIcon });
        }

        /// <summary>
        /// Reuses the drive item across stop and setup cycles but always builds a new submenu. The
        /// upgrade badge passed here is false; the next timer tick restores it if an update or
        /// install item is showing.
        /// </summary>
        void BuildCloudDriveComponents(
            List<string> organizations,
            bool isSyncingWorkspaceContent,
            bool isSyncingPaused)
        {
            if (mCloudDriveMenuItem == null)
            {
                mCloudDriveMenuItem = new NativeMenuItem(CLOUD_DRIVE_MENU_ITEM_HEADER);
            }

            mCloudDriveMenuItem.Menu = BuildCloudDriveMenu(organizations, isSyncingPaused);

            ReplaceMenuItem(mTrayIcon.Menu, mSetupCloudDriveMenuItem, mCloudDriveMenuItem);

            UpdateTrayIconState(mTrayIcon, true,
                isSyncingWorkspaceContent, false, isSyncingPaused);
        }

        /// <summary>
        /// Order: an optional setup item, the Windows-only file system toggle, a separator only if
        /// either was added, then the version slot starting as check-for-updates, about, a
        /// separator and quit. The update and install items are created here but only enter the
        /// menu through the version-slot swaps.
        /// </summary>
        NativeMenu BuildMenu()
        {
            NativeMenu menu = new NativeMenu();

            if (EnableCloudDriveTokenExists())
            {
                mSetupCloudDriveMenuItem = new NativeMenuItem(SETUP_CLOUD_DRIVE_MENU_ITEM_HEADER);
                mEventExceptionsCatcher.SetClickEvent(mSetupCloudDriveMenuItem, SetupCloudDriveMenuItem_Click);
                menu.Items.Add(mSetupCloudDriveMenuItem);
            }

            if (PlatformIdentifier.IsWindows())
            {
                mToggleVirtualFileSystemMenuItem = new NativeMenuItem(START_VIRTUAL_FILE_SYSTEM_MENU_ITEM_HEADER);
                mEventExceptionsCatcher.SetClickEvent(mToggleVirtualFileSystemMenuItem, ToggleVirtualFileSystemMenuItem_Click);
                menu.Items.Add(mToggleVirtualFileSystemMenuItem);
            }

            if (menu.Items.Count > 0)
                menu.Items.Add(CreateSeparator());

            mUpdateVersionMenuItem = new NativeMenuItem("Update " + VCS_TRAY_TITLE);
            mEventExceptionsCatcher.SetClickEvent(mUpdateVersionMenuItem, UpdateVersion_Click);

            mInstallVersionMenuItem = new NativeMenuItem(PlasticLocalization.GetString(
                PlasticLocalization.Name.InstallVersionMenuItem));
            mEventExceptionsCatcher.SetClickEvent(mInstallVersionMenuItem, InstallVersion_Click);

            mCheckForUpdatesMenuItem = new NativeMenuItem(PlasticLocalization.GetString(
                PlasticLocalization.Name.CheckForUpdatesMenuItem));
            mEventExceptionsCatcher.SetClickEvent(mCheckForUpdatesMenuItem, CheckForUpdates_Click);

            mAboutMenuItem = new NativeMenuItem("About " + VCS_TRAY_TITLE);
            mEventExceptionsCatcher.SetClickEvent(mAboutMenuItem, AboutMenuItem_Click);

            mQuitMenuItem = new NativeMenuItem("Quit " + VCS_TRAY_TITLE);
            mEventExceptionsCatcher.SetClickEvent(mQuitMenuItem, QuitMenuItem_Click);

            menu.Items.Add(mCheckForUpdatesMenuItem);
            menu.Items.Add(mAboutMenuItem);
            menu.Items.Add(CreateSeparator());
            menu.Items.Add(mQuitMenuItem);

            return menu;
        }

        /// <summary>
        /// The pause item's header starts from the persisted paused flag, so a restart while paused
        /// shows "Resume syncing".
        /// </summary>
        NativeMenu BuildCloudDriveMenu(
            List<string> organizations,
            bool isSyncingPaused)
        {
            NativeMenu menu = new NativeMenu();

            mOpenFolderMenuItem = new NativeMenuItem("Open Drive folder");
            mEventExceptionsCatcher.SetClickEvent(mOpenFolderMenuItem, OpenFolderMenuItem_Click);

            mOpenUnityCloudMenuItem = BuildOpenUnityCloudMenuItem(organizations);

            mViewSyncIssuesMenuItem = new NativeMenuItem(PlasticLocalization.GetString(
                PlasticLocalization.Name.ViewIssue));
            mEventExceptionsCatcher.SetClickEvent(mViewSyncIssuesMenuItem, ViewSyncIssuesMenuItem_Click);

            mShowActivityMenuItem = new NativeMenuItem("Show activity");
            mEventExceptionsCatcher.SetClickEvent(mShowActivityMenuItem, ShowActivityMenuItem_Click);

            mForceSyncNowMenuItem = new NativeMenuItem(PlasticLocalization.GetString(
                PlasticLocalization.Name.ForceSyncNow));
            mEventExceptionsCatcher.SetClickEvent(mForceSyncNowMenuItem, ForceSyncNowMenuItem_Click);

            mPauseSyncingMenuItem = new NativeMenuItem(
                isSyncingPaused ? RESUME_SYNC_MENU_ITEM_HEADER : PAUSE_SYNC_MENU_ITEM_HEADER);
            mEventExceptionsCatcher.SetClickEvent(mPauseSyncingMenuItem, PauseSyncingMenuItem_Click);

            mStopMenuItem = new NativeMenuItem("Stop " + CLOUD_DRIVE_MENU_ITEM_HEADER);
            mEventExceptionsCatcher.SetClickEvent(mStopMenuItem, StopMenuItem_Click);

            menu.Items.Add(mOpenFolderMenuItem);
            menu.Items.Add(mOpenUnityCloudMenuItem);
            menu.Items.Add(CreateSeparator());
            menu.Items.Add(mViewSyncIssuesMenuItem);
            menu.Items.Add(mShowActivityMenuItem);
            menu.Items.Add(mForceSyncNowMenuItem);
            menu.Items.Add(mPauseSyncingMenuItem);
            menu.Items.Add(CreateSeparator());
            menu.Items.Add(mStopMenuItem);

            return menu;
        }

        /// <summary>
        /// Windows gets an ordinary item with header "-" instead of a separator object;
        /// IsSeparatorItem accepts both forms.
        /// </summary>
        static NativeMenuItemBase CreateSeparator()
        {
            if (PlatformIdentifier.IsWindows())
            {
                return new NativeMenuItem("-");
            }

            return new NativeMenuItemSeparator();
        }

        /// <summary>
        /// One organization gives a plain clickable item. Any other count, including zero, gives a
        /// submenu with one clickable entry per organization, and the parent item gets no handler.
        /// </summary>
        NativeMenuItem BuildOpenUnityCloudMenuItem(List<string> organizations)
        {
            NativeMenuItem openUnityCloudMenuItem = new NativeMenuItem(OPEN_UNITY_CLOUD);

            if (organizations.Count == 1)
            {
                mEventExceptionsCatcher.SetClickEvent(openUnityCloudMenuItem, OpenUnityCloud_Click);
                return openUnityCloudMenuItem;
            }

            NativeMenu subMenu = new NativeMenu();
            foreach (string organization in organizations)
            {
                NativeMenuItem organizationMenuItem = new NativeMenuItem(organization);
                mEventExceptionsCatcher.SetClickEvent(organizationMenuItem, OpenUnityCloud_Click);

                subMenu.Items.Add(organizationMenuItem);
            }

            openUnityCloudMenuItem.Menu = subMenu;

            return openUnityCloudMenuItem;
        }

        /// <summary>
        /// Yes/No prompt naming the workspace; true means resume.
        /// </summary>
        static bool UserWantsToResumeSyncing(string workspaceName)
        {
            return GuiMessage.ShowYesNoQuestion(
                PlasticLocalization.GetString(PlasticLocalization.Name.PauseCloudDriveSyncLink),
                PlasticLocalization.GetString(PlasticLocalization.Name.PauseCloudDriveSyncLinkMessage,
                workspaceName));
        }

        /// <summary>
        /// Shows a starting label and disables the toggle while Start runs synchronously. On
        /// success it records auto-start and shows the stop label. A false result or an exception
        /// drops the service so the next click creates a new one. The finally block re-enables the
        /// toggle in every case.
        /// </summary>
        void StartPlasticFs(string[] args)
        {
            try
            {
                mToggleVirtualFileSystemMenuItem.Header = STARTING_VIRTUAL_FILE_SYSTEM_MENU_ITEM_HEADER;
                mToggleVirtualFileSystemMenuItem.IsEnabled = false;

                if (mPlasticFsService == null)
                    mPlasticFsService = new PlasticFsService(mServiceLifecycleListener);

                bool bSucceeded = mPlasticFsService.Start(args);
                if (!bSucceeded)
                {
                    mToggleVirtualFileSystemMenuItem.Header = START_VIRTUAL_FILE_SYSTEM_MENU_ITEM_HEADER;
                    mPlasticFsService = null;
                    return;
                }

                PlasticFsAutoStart.SetEnabled(true);

                mToggleVirtualFileSystemMenuItem.Header = STOP_VIRTUAL_FILE_SYSTEM_MENU_ITEM_HEADER;
            }
            catch (Exception ex)
            {
                ExceptionsHandler.HandleException(ex);
                mPlasticFsService = null;
                mToggleVirtualFileSystemMenuItem.Header = START_VIRTUAL_FILE_SYSTEM_MENU_ITEM_HEADER;
            }
            finally
            {
                mToggleVirtualFileSystemMenuItem.IsEnabled = true;
            }
        }

        /// <summary>
        /// Stop runs on a worker thread. On failure the service is kept and the label goes back to
        /// "Stop", so the user can try again. Auto-start is cleared only after a successful stop.
        /// </summary>
        async Task StopPlasticFsAsync()
        {
            try
            {
                mToggleVirtualFileSystemMenuItem.Header = STOPPING_VIRTUAL_FILE_SYSTEM_MENU_ITEM_HEADER;
                mToggleVirtualFileSystemMenuItem.IsEnabled = false;

                await Task.Run(() => mPlasticFsService.Stop());
                mPlasticFsService = null;

                PlasticFsAutoStart.SetEnabled(false);

                mToggleVirtualFileSystemMenuItem.Header = START_VIRTUAL_FILE_SYSTEM_MENU_ITEM_HEADER;
            }
            catch (Exception ex)
            {
                ExceptionsHandler.HandleException(ex);
                mToggleVirtualFileSystemMenuItem.Header = STOP_VIRTUAL_FILE_SYSTEM_MENU_ITEM_HEADER;
            }
            finally
            {
                mToggleVirtualFileSystemMenuItem.IsEnabled = true;
            }
        }

        /// <summary>
        /// Labels the setup item as starting and disables it while Setup runs. The service object
        /// stays assigned even if Setup throws, so StartCloudDriveIfNeededAsync returns early and a
        /// later setup click reuses that object.
        /// </summary>
        async Task StartCloudDriveAsync(string[] argArray, VcsTrayArguments args)
        {
            try
            {
                mSetupCloudDriveMenuItem.Header = STARTING_CLOUD_DRIVE_MENU_ITEM_HEADER;
                mSetupCloudDriveMenuItem.IsEnabled = false;

                if (mCloudDriveService == null)
                    mCloudDriveService = new CloudDriveService(mServiceLifecycleListener);

                // Setup receives this tray instance along with the startup arguments, timer and
                // config.
                await mCloudDriveService.Setup(
                    argArray,
                    args,
                    mWindowHandler,
                    mStartupTimer,
                    mCloudDriveConfig,
                    mConfigFilePath,
                    this);
            }
            catch (Exception ex)
            {
                ExceptionsHandler.HandleException(ex);
            }
            finally
            {
                mSetupCloudDriveMenuItem.Header = SETUP_CLOUD_DRIVE_MENU_ITEM_HEADER;
                mSetupCloudDriveMenuItem.IsEnabled = true;
            }
        }

        /// <summary>
        /// An index of 0 means nothing sits above the item, and -1 means it is not in the menu
        /// because the slot currently holds the update or install item; both return without
        /// inserting.
        /// </summary>
        static void EnsureMenuSeparatorBeforeUpdateSectionIfNeeded(NativeMenu menu, NativeMenuItem checkForUpdatesMenuItem)
        {
            int checkForUpdatesMenuItemIndex = menu.Items.IndexOf(checkForUpdatesMenuItem);

            if (checkForUpdatesMenuItemIndex <= 0)
                return;

            NativeMenuItemBase menuItemBeforeUpdateMenuItem = menu.Items[checkForUpdatesMenuItemIndex - 1];

            if (IsSeparatorItem(menuItemBeforeUpdateMenuItem))
                return;

            menu.Items.Insert(checkForUpdatesMenuItemIndex, CreateSeparator());
        }

        /// <summary>
        /// Windows separators are ordinary items with header "-" (see CreateSeparator), so both
        /// forms are recognised.
        /// </summary>
        static bool IsSeparatorItem(NativeMenuItemBase menuItem)
        {
            if (menuItem is NativeMenuItemSeparator)
                return true;

            if (menuItem is NativeMenuItem nativeMenuItem)
                return string.Equals(nativeMenuItem.Header?.ToString(), "-", StringComparison.Ordinal);

            return false;
        }

        /// <summary>
        /// Whether this file exists in the config directory decides whether the drive setup entry
        /// is shown; its content is never read. StartCloudDriveIfNeededAsync creates it.
        /// </summary>
        static bool EnableCloudDriveTokenExists()
        {
            return File.Exists(ConfigFileLocation.GetConfigFilePath(ENABLE_CLOUD_DRIVE_TOKEN_FILE));
        }

        TrayIcon mTrayIcon;
        NativeMenuItem mSetupCloudDriveMenuItem;
        NativeMenuItem mToggleVirtualFileSystemMenuItem;
        /// <summary>
        /// This item, the install item and the check item share one menu slot; see the
        /// four-argument ReplaceMenuItem.
        /// </summary>
        NativeMenuItem mUpdateVersionMenuItem;
        NativeMenuItem mInstallVersionMenuItem;
        NativeMenuItem mCheckForUpdatesMenuItem;
        NativeMenuItem mAboutMenuItem;
        NativeMenuItem mQuitMenuItem;
        NativeMenuItem mCloudDriveMenuItem;
        NativeMenuItem mOpenFolderMenuItem;
        /// <summary>
        /// Rebuilt whenever the organization list changes.
        /// </summary>
        NativeMenuItem mOpenUnityCloudMenuItem;
        NativeMenuItem mViewSyncIssuesMenuItem;
        NativeMenuItem mShowActivityMenuItem;
        NativeMenuItem mForceSyncNowMenuItem;
        NativeMenuItem mPauseSyncingMenuItem;
        NativeMenuItem mStopMenuItem;
        DownloadNewVersionBar mDownloadNewVersionBar;
        /// <summary>
        /// Set by ShowForInstall and run by InstallVersion_Click.
        /// </summary>
        Action mInstallNewVersion;
        /// <summary>
        /// This field and the ones after it, down to mUpdateIconStateTimer, are set by
        /// SetupCloudDrive and nulled by ClearCloudDriveSetupInfo.
        /// </summary>
        string mCloudDrivePath;
        ConcurrentDictionary<string, WorkspacesServerInfo> mIndexedServerInfos;
        CancellationTokenSource mAppCancellationTokenSource;
        SemaphoreSlim mWorkspacesSyncThrottle;
        MonitorCloudDrive mMonitorCloudDrive;
        SyncStatus mSyncStatus;
        PlasticDispatcherTimer mUpdateIconStateTimer;
        /// <summary>
        /// Non-null means the drive is started or starting; the timer tick treats that as running.
        /// </summary>
        CloudDriveService mCloudDriveService;
        /// <summary>
        /// Non-null only while the file system service is started.
        /// </summary>
        PlasticFsService mPlasticFsService;

        readonly string mDefaultCloudAlias;
        /// <summary>
        /// Starts empty so the SequenceEqual and Count checks work before the first organization
        /// update.
        /// </summary>
        List<string> mOrganizations = new List<string>(0);

        readonly NewVersionUpdater.INewVersionUpdater mNewVersionUpdater;
        readonly NewVersionNotificationLogic mNewVersionNotificationLogic;

        readonly IServiceLifecycleListener mServiceLifecycleListener;
        readonly UnityCloudDriveConfig mCloudDriveConfig;
        readonly string mConfigFilePath;
        readonly TraceTimer.Span mStartupTimer;
        readonly string[] mStartupArgs;
        readonly VcsTrayArguments mArgs;
        readonly WindowHandler mWindowHandler;
        readonly PlasticWebRestApi mRestApi;
        /// <summary>
        /// Wraps click and tick handlers; the same handler delegates must be passed again to unset
        /// them.
        /// </summary>
        readonly EventExceptionsCatcher mEventExceptionsCatcher = new EventExceptionsCatcher();

        const string OPEN_UNITY_CLOUD = "Open Unity Cloud";
        const string PAUSE_SYNC_MENU_ITEM_HEADER = "Pause syncing";
        const string RESUME_SYNC_MENU_ITEM_HEADER = "Resume syncing";
        const string VCS_TRAY_TITLE = "Unity VCS Tray";
        const string CLOUD_DRIVE_MENU_ITEM_HEADER = "Cloud Drive";
        const string SETUP_CLOUD_DRIVE_MENU_ITEM_HEADER = "Setup Cloud Drive";
        const string STARTING_CLOUD_DRIVE_MENU_ITEM_HEADER = "Starting Cloud Drive...";
        const string START_VIRTUAL_FILE_SYSTEM_MENU_ITEM_HEADER = "Start Virtual File System";
        const string STARTING_VIRTUAL_FILE_SYSTEM_MENU_ITEM_HEADER = "Starting Virtual File System...";
        const string STOP_VIRTUAL_FILE_SYSTEM_MENU_ITEM_HEADER = "Stop Virtual File System";
        const string STOPPING_VIRTUAL_FILE_SYSTEM_MENU_ITEM_HEADER = "Stopping Virtual File System...";
        const string ENABLE_CLOUD_DRIVE_TOKEN_FILE = "enableclouddrivetray.token";
    }
}
