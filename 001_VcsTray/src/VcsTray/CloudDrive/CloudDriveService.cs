using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

using Codice.Client.Common;
using Codice.LogWrapper;

using AppUiFramework.Theme;

using VcsTray.CloudDrive.Monitoring;
using VcsTray.CloudDrive.Welcome;
using VcsTray.CloudDrive.Welcome.Operations;
using VcsTray.TrayApp;

namespace VcsTray.CloudDrive
{
    /// <summary>
    /// Starts the cloud drive: with credentials given on the command line it saves them first; a
    /// workspace asked for on the command line is created first; with no drive folder known (not
    /// even from a legacy install) the welcome wizard asks the user, and calls back WithInfoAsync
    /// when it is done. Starting loads the drive's workspaces from disk and hands them to the
    /// tray icon, which monitors them.
    /// </summary>
    internal class CloudDriveService : WelcomeWindow.IStartCloudDrive
    {
        internal CloudDriveService(PingEventLoop.IServiceLifecycleListener serviceLifecycleListener)
        {
            mServiceLifecycleListener = serviceLifecycleListener;
        }

        internal async Task Setup(
            string[] argArray,
            VcsTrayArguments args,
            WindowHandler windowHandler,
            TraceTimer.Span startupTimer,
            UnityCloudDriveConfig config,
            string configFilePath,
            AppTrayIcon appTrayIcon)
        {
            mConfig = config;

            // Credentials are written before any workspace is created or the drive is started.
            if (args.HasToAddCredentials)
                AddCredentials(args, config);

            if (args.HasToCreateWorkspace())
            {
                // Creating the workspace ends Setup. The drive starts from the callback, and its
                // task is discarded, so Setup does not wait for it.
                CreateWorkspaceOnStartup.CreateUnConnectedWorkspace(
                    startupTimer,
                    args.WorkspaceNameToCreate,
                    args.BELBENEXConnectionTarget,
                    () => _ = StartWithConfigAsync(args, configFilePath, appTrayIcon));
                return;
            }

            // The legacy install is consulted only when no drive folder is configured.
            if (string.IsNullOrEmpty(config.CloudDrivePath) &&
                UpgradeFromLegacy.Try(out string legacyCloudDrivePath))
            {
                config.CloudDrivePath = legacyCloudDrivePath;
            }

            if (string.IsNullOrEmpty(config.CloudDrivePath))
            {
                // Nothing starts until a later run supplies a folder.
                if (args.HasToSkipOnboarding())
                    return;

                // The window calls WithInfoAsync on this object when the user finishes.
                windowHandler.LaunchWelcomeWindow(
                    startupTimer, args, configFilePath, appTrayIcon, this);
                return;
            }

            await StartWithConfigAsync(args, configFilePath, appTrayIcon);
        }

        internal Task StopAsync()
        {
            // Read once, so a start that replaces the source meanwhile cannot cause a null
            // dereference between the check and Cancel.
            CancellationTokenSource cancellation = mCancellation;
            if (cancellation != null)
                cancellation.Cancel();

            if (mServiceLifecycleListener != null)
                mServiceLifecycleListener.OnCloudDriveStopped();

            // Completes at once; it does not wait for loading or syncing to stop.
            return Task.CompletedTask;
        }

        async Task WelcomeWindow.IStartCloudDrive.WithInfoAsync(
            VcsTrayArguments args,
            string cloudServer,
            string configFilePath,
            string cloudDrivePath,
            AppTrayIcon appTrayIcon)
        {
            mLog.InfoFormat("Starting the cloud drive at '{0}' for '{1}'", cloudDrivePath, cloudServer);

            mConfig.CloudDrivePath = cloudDrivePath;
            // Saved before loading, so the next start finds the folder and skips the welcome
            // window.
            ParseUnityCloudDriveConfig.ToFile(mConfig, configFilePath);

            mCancellation = new CancellationTokenSource();

            ConcurrentDictionary<string, WorkspacesServerInfo> indexedServerInfos =
                new ConcurrentDictionary<string, WorkspacesServerInfo>();

            CancellationToken token = mCancellation.Token;
            // Loading from disk runs off the calling thread; the token lets StopAsync abort it.
            await Task.Run(() => LoadCloudDriveWorkspaces.FromDisk(
                cloudDrivePath, indexedServerInfos, token));

            appTrayIcon.SetupCloudDrive(
                indexedServerInfos,
                cloudDrivePath,
                mConfig.IsSyncingPaused,
                mConfig.UpdateOrganizationsPeriod,
                mConfig.UpdateWorkspaceListPeriod,
                mConfig.UpdateWorkspaceContentPeriod,
                new SemaphoreSlim(MAX_WORKSPACES_SYNCING),
                mCancellation);

            if (mServiceLifecycleListener != null)
                mServiceLifecycleListener.OnCloudDriveStarted(indexedServerInfos);

            // A paused drive stays paused until syncing is resumed elsewhere.
            if (!mConfig.IsSyncingPaused)
                await appTrayIcon.ResumeSyncingAsync(false);
        }

        Task StartWithConfigAsync(
            VcsTrayArguments args, string configFilePath, AppTrayIcon appTrayIcon)
        {
            return ((WelcomeWindow.IStartCloudDrive)this).WithInfoAsync(
                args,
                // Without a client configuration there is no default server.
                ClientConfig.Get().IsInitialized() ? ClientConfig.Get().GetDefaultServer() : null,
                configFilePath,
                mConfig.CloudDrivePath,
                appTrayIcon);
        }

        static void AddCredentials(VcsTrayArguments args, UnityCloudDriveConfig config)
        {
            ISaveConfiguration saveConfiguration = new SaveConfiguration();
            saveConfiguration.WriteToTokensConf(args.Server, args.User, args.Token);
            saveConfiguration.WriteToProfilesConf(args.Server, args.User);
            saveConfiguration.WriteToClientConf(args.Server, args.User);

            if (!string.IsNullOrEmpty(args.CloudDrivePath))
                config.CloudDrivePath = args.CloudDrivePath;
        }

        UnityCloudDriveConfig mConfig;
        CancellationTokenSource mCancellation;

        readonly PingEventLoop.IServiceLifecycleListener mServiceLifecycleListener;

        const int MAX_WORKSPACES_SYNCING = 2;

        static readonly ILog mLog = LogManager.GetLogger("CloudDrive");
    }
}
