using PlasticGui.NewVersion;

using VcsTray.CloudDrive;
using VcsTray.TrayApp;
using VcsTray.TrayApp.Activity;

namespace VcsTray
{
    /// <summary>
    /// Opens the tray's windows, at most one of each, and closes the application.
    /// </summary>
    internal interface IWindowHandler
    {
        void ShowActivityDialog(
            DownloadNewVersionBar downloadNewVersionBar,
            ActivityDialog.IAppTrayIcon appTrayIcon,
            SyncStatus syncStatus);

        void LaunchNewVersionWindow(
            NewVersionNotificationLogic newVersionNotificationLogic,
            NewVersionUpdater.INewVersionUpdater newVersionUpdater);

        void LaunchAboutWindow();

        void LaunchViewSyncIssuesDialog(SyncStatus syncStatus, bool hasMultipleOrganizations);

        void CloseApplication();
    }
}
