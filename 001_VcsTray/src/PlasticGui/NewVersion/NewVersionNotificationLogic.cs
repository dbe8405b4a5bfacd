/*
 * Connects a new-version checker to the GUI. When the checker raises NewVersionFound, the push
 * notification offers the update. DownloadNewVersion either opens the download link in a browser
 * or, on Windows with a download bar, downloads the installer into the temp folder while the bar
 * shows progress. When the download succeeds, the bar and the notification offer a restart, and
 * RestartAndUpgrade closes the windows and launches the installer. Callbacks from the checker and
 * the download are posted through the synchronization context captured at construction. Dispose
 * unsubscribes from the checker.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

using Codice.Client.Common.WebApi.Responses;
using Codice.LogWrapper;
using Codice.Utils;

namespace PlasticGui.NewVersion
{
    /// <summary>
    /// What the GUI shows about new versions: the update item when one is found, the download
    /// with its progress where the program can install it itself, and the restart into the
    /// installer. Notifications reach the GUI on the thread that built this object.
    /// </summary>
    public class NewVersionNotificationLogic : IDisposable
    {
        public interface IPushNotification
        {
            void ShowForUpdate();
            void ShowForInstall(Action installNewVersionAction);
            void Hide();
            void NotifyDownloadNewVersionStarted();
        }

        public interface IApplicationCloser
        {
            /// <summary>
            /// True when every window closed.
            /// </summary>
            bool Close();
        }

        public interface IDownloadNewVersionBar
        {
            bool IsVisible { get; set; }
            void ShowError(string text);
            void UpdateProgressText(string progressText, bool isFinishedDownloading);
            void UpdateProgressPercentage(int progressPercentage);
            void ShowRestartAndUpgradeButton();
            void Reset();
            void SetNewVersionNotificationLogic(NewVersionNotificationLogic newVersionNotificationLogic);
        }

        public enum AppToStartAfterUpgrade
        {
            AppTrayIcon
        }

        /// <summary>
        /// Only the Windows installer can be run by the program itself.
        /// </summary>
        public static bool IsAutoUpgradeSupported()
        {
            return PlatformIdentifier.IsWindows();
        }

        public NewVersionNotificationLogic(
            IPushNotification pushNotification,
            IDownloadNewVersionBar downloadNewVersionBar,
            IApplicationCloser applicationCloser,
            NewVersionUpdater.INewVersionUpdater newVersionUpdater,
            AppToStartAfterUpgrade appToStartAfterUpgrade,
            DownloadTask downloadTask)
        {
            mPushNotification = pushNotification;
            mDownloadNewVersionBar = downloadNewVersionBar;
            mApplicationCloser = applicationCloser;
            mNewVersionUpdater = newVersionUpdater;
            mAppToStartAfterUpgrade = appToStartAfterUpgrade;
            mDownloadTask = downloadTask;
            // Captured here, so the object must be built on the GUI thread for posted work to run
            // there. A null context makes RunInGui run actions inline on the calling thread.
            mGuiContext = SynchronizationContext.Current;

            // The bar gets a reference back to this object so its controls can call it.
            if (mDownloadNewVersionBar != null)
                mDownloadNewVersionBar.SetNewVersionNotificationLogic(this);

            // Removed in Dispose; until then the updater holds this object and keeps calling it.
            mNewVersionUpdater.NewVersionFound += NewVersionUpdater_NewVersionFound;
        }

        /// <summary>
        /// Where the program can install by itself, the installer is downloaded; otherwise the
        /// download page is opened.
        /// </summary>
        public void DownloadNewVersion()
        {
            NewVersionResponse newVersion = mNewVersionUpdater.GetNewVersion();
            // Null while no newer version has been found, so there is nothing to download.
            if (newVersion == null)
                return;

            // Without a bar to show progress, the browser is used even on Windows.
            if (!IsAutoUpgradeSupported() || mDownloadNewVersionBar == null)
            {
                OpenBrowser.TryOpen(newVersion.DownloadLink);
                return;
            }

            mDownloadNewVersionBar.Reset();
            mPushNotification.NotifyDownloadNewVersionStarted();

            // The installer file is named after the link's path. A link whose path ends in
            // /files/setup.exe gives setup.exe in the temp folder, because the query string is not
            // part of LocalPath.
            mInstallerPath = Path.Combine(
                Path.GetTempPath(), Path.GetFileName(new Uri(newVersion.DownloadLink).LocalPath));

            // Progress arrives on the download's thread and is posted to the GUI before it touches
            // the bar.
            Task download = mDownloadTask.DownloadAsync(
                newVersion.DownloadLink,
                mInstallerPath,
                percentage => RunInGui(
                    () => mDownloadNewVersionBar.UpdateProgressPercentage(percentage)));

            // The continuation runs on every outcome, including cancel and fault; DownloadFinished
            // tells them apart on the GUI thread.
            download.ContinueWith(task => RunInGui(() => DownloadFinished(task)));
        }

        public void CancelDownload()
        {
            // A cancel ends the task as canceled, so DownloadFinished returns without touching the
            // bar that is reset here.
            mDownloadTask.Cancel();

            if (mDownloadNewVersionBar != null)
                mDownloadNewVersionBar.Reset();

            mPushNotification.ShowForUpdate();
        }

        /// <summary>
        /// Closes the program and starts the downloaded installer; nothing happens if a window
        /// refused to close.
        /// </summary>
        public void RestartAndUpgrade()
        {
            // Nothing has been downloaded yet, or the file has gone.
            if (string.IsNullOrEmpty(mInstallerPath) || !File.Exists(mInstallerPath))
                return;

            // Any window may refuse to close, and then no installer is started.
            if (!mApplicationCloser.Close())
                return;

            mLog.InfoFormat("Starting the installer '{0}'; {1} starts after it.",
                mInstallerPath, mAppToStartAfterUpgrade);

            // UseShellExecute lets the operating system run the installer according to its file
            // type.
            Process.Start(new ProcessStartInfo(mInstallerPath) { UseShellExecute = true });
        }

        public void Dispose()
        {
            mNewVersionUpdater.NewVersionFound -= NewVersionUpdater_NewVersionFound;
        }

        void NewVersionUpdater_NewVersionFound()
        {
            // The updater can raise this from a thread-pool thread, so the notification is posted
            // to the GUI.
            RunInGui(mPushNotification.ShowForUpdate);
        }

        void DownloadFinished(Task download)
        {
            // CancelDownload has already reset the bar and shown the update notification again.
            if (download.IsCanceled)
                return;

            // GetBaseException unwraps the task's AggregateException to the underlying error, such
            // as the one EnsureSuccessStatusCode throws for a failed status.
            if (download.IsFaulted)
            {
                mLog.ErrorFormat("Error downloading the new version: {0}",
                    download.Exception.GetBaseException().Message);
                mDownloadNewVersionBar.ShowError(download.Exception.GetBaseException().Message);
                return;
            }

            mDownloadNewVersionBar.UpdateProgressText(
                PlasticLocalization.GetString(PlasticLocalization.Name.RestartAndUpgrade), true);
            mDownloadNewVersionBar.ShowRestartAndUpgradeButton();
            mPushNotification.ShowForInstall(RestartAndUpgrade);
        }

        void RunInGui(Action action)
        {
            if (mGuiContext == null)
            {
                action();
                return;
            }

            // Post is asynchronous: the action runs later on the GUI thread, not before this
            // returns.
            mGuiContext.Post(_ => action(), null);
        }

        /// <summary>
        /// Set each time a download starts; RestartAndUpgrade checks that a file exists there.
        /// </summary>
        string mInstallerPath;

        readonly IPushNotification mPushNotification;
        readonly IDownloadNewVersionBar mDownloadNewVersionBar;
        readonly IApplicationCloser mApplicationCloser;
        readonly NewVersionUpdater.INewVersionUpdater mNewVersionUpdater;
        readonly AppToStartAfterUpgrade mAppToStartAfterUpgrade;
        readonly DownloadTask mDownloadTask;
        readonly SynchronizationContext mGuiContext;

        static readonly ILog mLog = LogManager.GetLogger("NewVersionNotificationLogic");
    }
}
