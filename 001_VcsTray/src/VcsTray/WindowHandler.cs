/*
 * Owns all of the tray app's windows. An invisible, zero-opacity window becomes the lifetime's
 * MainWindow and is the owner passed to every other window's Show. Each other window is held in
 * its own field and kept to at most one instance. The launch methods return early when that window
 * is already open (the welcome window is focused instead), create it, hook its Closed event to an
 * Unregister handler that unhooks it and nulls the field, and then show it. On macOS, opening a
 * window sets the Regular activation policy, and closing one switches back to Accessory once only
 * the app window remains.
 */
using System;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;

using Codice.Client.Common;
using Codice.Client.Common.WebApi;
using Codice.Utils;

using AppUiFramework.Exceptions;
using AppUiFramework.Theme;
using PlasticAvalonia;

using PlasticGui.NewVersion;
using static PlasticGui.NewVersion.NewVersionUpdater;

using PlasticAvalonia.NewVersion;
using VcsTray.CloudDrive;
using VcsTray.CloudDrive.Welcome;
using VcsTray.TrayApp;
using VcsTray.TrayApp.Activity;
using VcsTray.TrayApp.SyncIssues;

namespace VcsTray
{
    internal class WindowHandler : IWindowHandler, NewVersionNotificationLogic.IApplicationCloser
    {
        internal WindowHandler(
            PlasticWebRestApi restApi,
            IClassicDesktopStyleApplicationLifetime applicationLifetime)
        {
            mRestApi = restApi;
            mApplicationLifetime = applicationLifetime;
        }

        /// <summary>
        /// Must run before the other launch methods, because they all pass mAppWindow as the owner.
        /// Creation and showing are timed as separate spans of the caller's timer.
        /// </summary>
        internal void LaunchAppWindow(TraceTimer.Span launchAppTimer)
        {
            launchAppTimer.Add(
                "Construct app window",
                () =>
                {
                    mAppWindow = CreateInvisibleWindow();
                    mEventExceptionsCatcher.SetClosedEvent(mAppWindow, UnregisterAppWindow);
                    // Making the invisible window MainWindow gives the desktop lifetime a main
                    // window while no visible UI is open.
                    mApplicationLifetime.MainWindow = mAppWindow;
                });

            launchAppTimer.Add("Show app window", () =>
            {
                mAppWindow.Show();
            });
        }

        internal void LaunchWelcomeWindow(
            TraceTimer.Span launchWelcomeTimer,
            VcsTrayArguments args,
            string configFilePath,
            AppTrayIcon appTrayIcon,
            WelcomeWindow.IStartCloudDrive startCloudDrive)
        {
            // A second request brings the existing window forward instead of creating a duplicate,
            // and returns without adding the launch and show spans.
            if (IsWelcomeWindowOpened())
            {
                launchWelcomeTimer.Add("Focus welcome window", () =>
                {
                    FocusWindow(mWelcomeWindow);
                });
                return;
            }

            launchWelcomeTimer.Add("Launch welcome window", () =>
            {
                mWelcomeWindow = new WelcomeWindow(
                    args,
                    mRestApi,
                    CmConnection.Get(),
                    configFilePath,
                    appTrayIcon,
                    startCloudDrive);
                mEventExceptionsCatcher.SetClosedEvent(mWelcomeWindow, UnregisterWelcomeWindow);
            });

            launchWelcomeTimer.Add("Show welcome window", () =>
            {
                // Switches the activation policy before Show, so on macOS the window can appear as
                // a regular app window.
                OnWindowOpened();
                mWelcomeWindow.Show(mAppWindow);
            });
        }

        void IWindowHandler.ShowActivityDialog(
            DownloadNewVersionBar downloadNewVersionBar,
            ActivityDialog.IAppTrayIcon appTrayIcon,
            CloudDrive.SyncStatus syncStatus)
        {
            if (IsActivityDialogOpened())
                return;

            // A null syncStatus selects the builder that makes a dialog without sync status.
            mActivityDialog = syncStatus != null ?
                VcsTray.TrayApp.Activity.ActivityDialog.BuildWithSyncStatus(downloadNewVersionBar, appTrayIcon, syncStatus) :
                VcsTray.TrayApp.Activity.ActivityDialog.BuildWithoutSyncStatus(downloadNewVersionBar, appTrayIcon);

            mEventExceptionsCatcher.SetClosedEvent(mActivityDialog, UnregisterActivityDialog);
            OnWindowOpened();
            mActivityDialog.Show(mAppWindow);
        }

        void IWindowHandler.LaunchNewVersionWindow(
            NewVersionNotificationLogic newVersionNotificationLogic,
            INewVersionUpdater newVersionUpdater)
        {
            if (IsNewVersionDialogOpened())
                return;

            mNewVersionDialog = new PlasticAvalonia.NewVersion.NewVersionDialog(
                null, newVersionNotificationLogic, newVersionUpdater);
            mEventExceptionsCatcher.SetClosedEvent(mNewVersionDialog, UnregisterNewVersionDialog);
            OnWindowOpened();
            mNewVersionDialog.Show(mAppWindow);
        }

        void IWindowHandler.LaunchAboutWindow()
        {
            if (IsAboutWindowOpened())
                return;

            mAboutWindow = new AboutWindow("About Unity VCS Tray");
            mEventExceptionsCatcher.SetClosedEvent(mAboutWindow, UnregisterAboutWindow);
            OnWindowOpened();
            mAboutWindow.Show(mAppWindow);
        }

        void IWindowHandler.LaunchViewSyncIssuesDialog(
            SyncStatus syncStatus, bool hasMultipleOrganizations)
        {
            if (IsViewSyncIssuesWindowOpened())
                return;

            // The issues are read from syncStatus once, when the dialog opens.
            mSyncIssuesDialog = new SyncIssuesDialog(
                syncStatus.GetWorkspacesSyncIssues(), hasMultipleOrganizations);
            mEventExceptionsCatcher.SetClosedEvent(mSyncIssuesDialog, UnregisterViewSyncIssuesWindow);
            OnWindowOpened();
            mSyncIssuesDialog.Show(mAppWindow);
        }

        void IWindowHandler.CloseApplication()
        {
            CloseApplication();
        }

        bool NewVersionNotificationLogic.IApplicationCloser.Close()
        {
            CloseApplication();
            // Reports success only when the lifetime's Windows list is empty after every Close
            // call has run.
            return mApplicationLifetime.Windows.Count == 0;
        }

        void CloseApplication()
        {
            // Detaches the app window from the lifetime before any window is closed; Shutdown at
            // the end then ends the lifetime.
            mApplicationLifetime.MainWindow = null;

            // The null-conditional calls skip windows that were never opened or are already
            // closed, because their Unregister handlers have set the field to null.
            mAppWindow?.Close();
            mWelcomeWindow?.Close();
            mActivityDialog?.Close();
            mAboutWindow?.Close();
            mNewVersionDialog?.Close();
            mSyncIssuesDialog?.Close();

            mApplicationLifetime.Shutdown();
        }
        
        /// <summary>
        /// Clears the field so that a later CloseApplication does not close the app window again.
        /// Unlike the other handlers, it does not call OnWindowClosed.
        /// </summary>
        void UnregisterAppWindow(object sender, EventArgs args)
        {
            mEventExceptionsCatcher.UnsetClosingEvent(
                mAppWindow, UnregisterAppWindow);
            mAppWindow = null;
        }

        /// <summary>
        /// Each of these checks reads the field as the open state; the field is non-null from
        /// creation until its Closed handler runs.
        /// </summary>
        bool IsActivityDialogOpened()
        {
            return mActivityDialog != null;
        }

        bool IsWelcomeWindowOpened()
        {
            return mWelcomeWindow != null;
        }

        bool IsAboutWindowOpened()
        {
            return mAboutWindow != null;
        }

        bool IsNewVersionDialogOpened()
        {
            return mNewVersionDialog != null;
        }

        bool IsViewSyncIssuesWindowOpened()
        {
            return mSyncIssuesDialog != null;
        }

        void UnregisterWelcomeWindow(object sender, EventArgs args)
        {
            mEventExceptionsCatcher.UnsetClosedEvent(
                mWelcomeWindow, UnregisterWelcomeWindow);
            mWelcomeWindow = null;
            // Runs after the field is cleared, so the policy decision sees the window list without
            // the window that just closed.
            OnWindowClosed();
        }

        void UnregisterNewVersionDialog(object sender, EventArgs e)
        {
            mEventExceptionsCatcher.UnsetClosedEvent(
                mNewVersionDialog, UnregisterNewVersionDialog);
            mNewVersionDialog = null;
            OnWindowClosed();
        }

        void UnregisterViewSyncIssuesWindow(object sender, EventArgs e)
        {
            mEventExceptionsCatcher.UnsetClosedEvent(
                mSyncIssuesDialog, UnregisterViewSyncIssuesWindow);
            mSyncIssuesDialog = null;
            OnWindowClosed();
        }

        void UnregisterActivityDialog(object sender, EventArgs args)
        {
            mEventExceptionsCatcher.UnsetClosedEvent(
                mActivityDialog, UnregisterActivityDialog);
            mActivityDialog = null;
            OnWindowClosed();
        }

        void UnregisterAboutWindow(object sender, EventArgs args)
        {
            mEventExceptionsCatcher.UnsetClosedEvent(
                mAboutWindow, UnregisterAboutWindow);
            mAboutWindow = null;
            OnWindowClosed();
        }

        void OnWindowOpened()
        {
            if (!PlatformIdentifier.IsMac())
                return;

            MacOSInterop.SetActivationPolicy(
                MacOSInterop.NSApplicationActivationPolicy.Regular);
        }

        void OnWindowClosed()
        {
            if (!PlatformIdentifier.IsMac())
                return;

            // Accessory is chosen only when the app window is the one window left. For example,
            // closing About while the activity dialog is still open leaves two windows, so the
            // policy stays Regular.
            MacOSInterop.SetActivationPolicy(
                mApplicationLifetime.Windows.Count == 1 &&
                mApplicationLifetime.Windows[0] == mAppWindow ?
                    MacOSInterop.NSApplicationActivationPolicy.Accessory :
                    MacOSInterop.NSApplicationActivationPolicy.Regular);
        }

        static Window CreateInvisibleWindow()
        {
            Window result = new Window();
            result.CanResize = false;
            result.ShowInTaskbar = false;
            result.SizeToContent = SizeToContent.WidthAndHeight;
            result.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            result.SystemDecorations = SystemDecorations.None;
            // Zero opacity, a transparency hint, no decorations and no taskbar entry keep this
            // window from being seen; it exists only as owner and main window.
            result.TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent };
            result.Opacity = 0;
            return result;
        }

        static void FocusWindow(Window window)
        {
            // A minimized window is restored first, because activating it alone would leave it
            // minimized.
            if (window.WindowState == WindowState.Minimized)
                window.WindowState = WindowState.Normal;

            window.Activate();
            window.Focus();
        }
        
        Window mAppWindow;
        Window mWelcomeWindow;
        Window mAboutWindow;
        Window mActivityDialog;
        Window mNewVersionDialog;
        Window mSyncIssuesDialog;

        readonly IClassicDesktopStyleApplicationLifetime mApplicationLifetime;
        readonly PlasticWebRestApi mRestApi;
        readonly EventExceptionsCatcher mEventExceptionsCatcher = new EventExceptionsCatcher();
    }
}
