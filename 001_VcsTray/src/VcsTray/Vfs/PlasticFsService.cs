/*
 * Starts and stops the file system service. Start ensures WinFsp is installed or upgraded and
 * tries to enable its mount point manager, only warning if that fails. It then loads the
 * configuration and hands off to RunPlasticFs. That method resolves storage paths, initializes
 * PlasticAPI, optionally starts the access-bindings generator and the prediction-engine trainer,
 * and builds the drive builder and shared FileCache. It then starts RunDynamicWorkspaces for one
 * command-line workspace or in auto mode. One ShowNotification instance is shared by all
 * components, and its queue feeds the PlasticFsNotification created last.
 */
using System;
using System.IO;

using Codice.Client.Common;
using Codice.LogWrapper;
using Codice.Utils;

using VcsTray.Vfs.Gui;
using VcsTray.Vfs.Install;
using VcsTray.Vfs.Ml;
using VcsTray.Vfs.Writable.SharedCache;

namespace VcsTray.Vfs
{
    internal class PlasticFsService
    {
        const string STORAGE_DIR = "plasticfs-storage";
        const string SHARED_CACHE_DIR = "plasticfs-shared-cache";
        const string PREDICTIVE_DOWNLOAD_DIR = "plasticfs-predictive-download";
        const string WORKSPACE_STORAGE_DIR = "plasticfs-workspace-storage";
        const string DYNAMIC_WK_TO_DELETE_FILE = "dynamic-wk-to-delete.conf";

        RunDynamicWorkspaces mRunDynamicWorkspaces;
        PlasticFsNotification mNotification;

        readonly PingEventLoop.IServiceLifecycleListener mServiceLifecycleListener;

        internal PlasticFsService(PingEventLoop.IServiceLifecycleListener serviceLifecycleListener)
        {
            mServiceLifecycleListener = serviceLifecycleListener;
        }

        internal bool Start(string[] argArray)
        {
            if (!InstallOrUpgradeWinFsp.IfNeeded())
                return false;

            if (!WinFspUseMountPointManager.IsEnabled() && !WinFspUseMountPointManager.TryEnable())
            {
                GuiMessage.ShowWarning(Localization.Get().GetString(
                    Localization.Name.WinFspMountPointManagerIsDisabled));
            }

            CommandLineArgs cmdArgs = CommandLineArgs.ParseCommandLineArgs(argArray);

            // cmdArgs.PlasticFsConf may be empty, in which case Load reads the default file;
            // argArray is passed too so arguments override file values.
            PlasticFsConfiguration config = PlasticFsConfiguration.Load(
                argArray, cmdArgs.PlasticFsConf);

            return RunPlasticFs(cmdArgs, config);
        }

        /// <summary>
        /// Must follow a Start that returned true, since both fields used here are assigned only on
        /// the successful paths of RunPlasticFs.
        /// </summary>
        internal void Stop()
        {
            mRunDynamicWorkspaces.Stop();
            mNotification.Dispose();
        }

        bool RunPlasticFs(
            CommandLineArgs cmdArgs,
            PlasticFsConfiguration config)
        {
            ShowNotification showNotification = new ShowNotification();

            // An explicit StorageBasePath is made absolute. The shared cache, predictive download
            // and workspace storage paths default to subdirectories of this base.
            string cacheBasePath = String.IsNullOrEmpty(config.StorageBasePath) ?
                GetDefaultCacheBasePath() :
                Path.GetFullPath(config.StorageBasePath);

            // Exclusions are added only while the storage directory does not exist yet; this check
            // comes before any component below is set up, and an existing directory skips the
            // step.
            if (config.EnableDefenderExclusions && !Directory.Exists(cacheBasePath))
            {
                ExcludeFromRtp.AddFirstRunExclusions(
                    Environment.ProcessPath, cacheBasePath, showNotification);
            }

            // Init runs inside InitPlasticApi, so a configuration failure is printed to standard
            // error and Start returns false.
            PlasticAPI plasticApi = InitPlasticApi(cmdArgs.ClientConf);
            if (plasticApi == null)
                return false;

            string sharedCachePath = String.IsNullOrEmpty(config.SharedCacheBasePath) ?
                Path.Combine(cacheBasePath, SHARED_CACHE_DIR) :
                Path.GetFullPath(config.SharedCacheBasePath);

            // Computed from the shared cache path, so the disk-based default reflects the drive
            // that holds the cache.
            int cacheMaxSizeInGb = CacheMaxSizeInGb(config.CacheMaxSizeInGb, sharedCachePath);

            string predictiveDownloadPath = String.IsNullOrEmpty(config.PredictiveDownloadBasePath) ?
                Path.Combine(cacheBasePath, PREDICTIVE_DOWNLOAD_DIR) :
                Path.GetFullPath(config.PredictiveDownloadBasePath);

            string bindingsPath = Path.Combine(predictiveDownloadPath, "bindings");

            GenerateMlBindings generateMlBindings = null;

            // Left null when disabled, and the null is passed on to the drive builder and
            // RunDynamicWorkspaces.
            if (config.GenerateAccessBindings)
            {
                generateMlBindings = new GenerateMlBindings(
                    bindingsPath,
                    config.CorrelatedAccessThreshold,
                    config.AccessBindingsBuildPeriod);

                generateMlBindings.Start();
            }

            TrainPredictionEngines trainEngines = null;

            if (config.EnablePredictiveDownload)
            {
                string modelsPath = Path.Combine(predictiveDownloadPath, "models");

                // New models are checked for every five seconds; this period is fixed and not read
                // from the configuration.
                TimeSpan checkForNewModelsPeriod = TimeSpan.FromSeconds(5);

                trainEngines = new TrainPredictionEngines(
                    modelsPath,
                    checkForNewModelsPeriod,
                    config.EvaluateModelsPeriod,
                    config.ModelExpirationTime);
            }

            BuildPlasticFsDrive buildFleaFs = new BuildPlasticFsDrive(
                plasticApi,
                Path.Combine(cacheBasePath, WORKSPACE_STORAGE_DIR),
                config.WorkspaceContentAutoSavePeriod,
                config.DownloadThreadsCount,
                cacheMaxSizeInGb,
                config.InitialSizeToDownloadInGb,
                cmdArgs.UnityDebugPrintLevel,
                config.DeletedWorkspaceStoragePeriod,
                generateMlBindings,
                trainEngines,
                config.MaxPredictedFiles,
                showNotification);

            if (!FileCache.TryBuild(
                sharedCachePath,
                cacheMaxSizeInGb,
                config.CacheFreePercentageIfTooBig,
                config.CacheAutoSavePeriod,
                config.CacheSizeLimitCleanPeriod,
                config.CacheOutOfDiskCleanPeriod,
                config.CacheRebuildFromDiskPeriod,
                showNotification,
                out FileCache fileCache))
            {
                return false;
            }

            mRunDynamicWorkspaces = new RunDynamicWorkspaces(
                fileCache,
                buildFleaFs,
                generateMlBindings,
                trainEngines,
                config.EnableDefenderExclusions,
                showNotification,
                mServiceLifecycleListener);

            // Starts only for the spec, workspace id and drive from the command line. On failure
            // it returns false before creating the notification.
            if (cmdArgs.IsSingleWorkspaceMode)
            {
                if (!mRunDynamicWorkspaces.StartForSingleWorkpsaceMode(
                        cmdArgs.Spec, cmdArgs.WorkspaceId, cmdArgs.Drive))
                    return false;

                mNotification = new PlasticFsNotification(showNotification.GetNotificationQueue());
                return true;
            }

            // A command-line workspaces file is used only if it exists; otherwise
            // plastic.workspaces in the default config location is used.
            string plasticWorkspacesFile = File.Exists(cmdArgs.PlasticWorkspacesFilePath) ?
                cmdArgs.PlasticWorkspacesFilePath :
                ConfigFileLocation.GetConfigFilePath("plastic.workspaces");

            string dynamicWkToDeleteFile = Path.Combine(cacheBasePath, DYNAMIC_WK_TO_DELETE_FILE);
            mRunDynamicWorkspaces.StartForAutoMode(
                plasticWorkspacesFile,
                dynamicWkToDeleteFile,
                TimeSpan.FromSeconds(0.5),
                showNotification);

            mNotification = new PlasticFsNotification(showNotification.GetNotificationQueue());
            return true;
        }

        static PlasticAPI InitPlasticApi(string clientConf)
        {
            try
            {
                PlasticAPI result = new PlasticAPI(clientConf);
                result.Init();

                return result;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
                return null;
            }
        }

        /// <summary>
        /// A positive configured size is used as is. Zero or less falls back to the total size of
        /// the drive holding the shared cache, and 500 GiB or more gives 50.
        /// </summary>
        static int CacheMaxSizeInGb(int requestedMaxSizeInGb, string sharedCachePath)
        {
            if (requestedMaxSizeInGb > 0)
                return requestedMaxSizeInGb;

            DriveInfo driveInfo = new DriveInfo(sharedCachePath);

            long totalSize = driveInfo.TotalSize;

            // For disks with size < 200 GB (200 * 2^30 bytes): 1 GB for each 10 GB the disk has, at least 1 GB
            if (totalSize < 200L << 30)
            {
                // Integer division truncates, so a 128 GiB disk gives 12 and an 8 GiB disk gives
                // 0, which becomes 1.
                int value = (int)(totalSize / (10L << 30));
                return ((value == 0) ? 1 : value);
            }

            // For disks with size between 200 GB (200 * 2^30 bytes) and 500 GB (500 * 2^30 bytes): 25 GB
            if (totalSize < 500L << 30)
                return 25;

            return 50;
        }

        /// <summary>
        /// Neither candidate directory is created here; the user-folder path is returned even if it
        /// does not exist yet.
        /// </summary>
        static string GetDefaultCacheBasePath()
        {
            string rootLocation = Path.Combine(
                Path.GetDirectoryName(Environment.ProcessPath),
                STORAGE_DIR);

            // If the storage directory exists next to the binary, use it
            if (Directory.Exists(rootLocation))
                return rootLocation;

            string userFolder = Path.Combine(UserConfigFolder.GetFolder(), STORAGE_DIR);
            return userFolder;
        }
    }
}
