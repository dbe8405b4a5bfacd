/*
 * Turns either a workspace description or a tree spec plus drive into a mounted file system
 * object. Both FromWorkspaceInfo and FromParams first prepare the mount point, deleting an empty
 * or broken directory or moving a non-empty one aside, and return null if that fails. They then
 * build components through BuildFileSystemComponents.Create, start periodic saving of the
 * workspace content, create the PlasticFileSystem, subscribe it to selector changes and queue a
 * background prefetch on the thread pool. One CancellationTokenSource per mount links the file
 * system to that prefetch. The remaining public members decide when to delete the storage folder
 * of a removed workspace, and delete it.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;

using Codice.CM.Common;
using Codice.Client.Common;
using Codice.LogWrapper;
using Codice.Utils.Buffers;

using PlasticGui;

using VcsTray.Vfs.Ml;
using VcsTray.Vfs.Writable;
using VcsTray.Vfs.Writable.SharedCache;
using VcsTray.Vfs.Writable.Tree;
using VcsTray.Vfs.Writable.WinFsp;

namespace VcsTray.Vfs
{
    internal class BuildPlasticFsDrive
    {
        /// <summary>
        /// The constructor only stores settings. The size settings are counts of
        /// CachedFileDataInfo.ONE_GIBIBYTE units, converted in LaunchInitialUpdateStrategy.
        /// deletedWorkspaceStoragePeriod is read only by ShouldDeleteWorkspaceStorage.
        /// </summary>
        internal BuildPlasticFsDrive(
            PlasticAPI plasticApi,
            string storagePath,
            TimeSpan workspaceContentAutoSavePeriod,
            short downloadThreadsCount,
            int cacheMaxSizeInGb,
            int initialSizeToPrefetchInGb,
            int unityDebugPrintLevel,
            TimeSpan deletedWorkspaceStoragePeriod,
            GenerateMlBindings generateMlBindings,
            TrainPredictionEngines trainPredictionEngines,
            int maxPredictedFiles,
            IShowNotification showNotification)
        {
            mPlasticApi = plasticApi;
            mStoragePath = storagePath;
            mWorkspaceContentAutoSavePeriod = workspaceContentAutoSavePeriod;
            mDownloadThreadsCount = downloadThreadsCount;
            mCacheMaxSizeInGb = cacheMaxSizeInGb;
            mInitialSizeToPrefetchInGb = initialSizeToPrefetchInGb;
            mUnityDebugPrintLevel = unityDebugPrintLevel;
            mDeletedWorkspaceStoragePeriod = deletedWorkspaceStoragePeriod;
            mGenerateMlBindings = generateMlBindings;
            mTrainPredictionEngines = trainPredictionEngines;
            mMaxPredictedFiles = maxPredictedFiles;
            mShowNotification = showNotification;
        }

        internal PlasticFs FromWorkspaceInfo(
            FileCache sharedCache,
            WorkspaceInfo wkInfo,
            string initialTreeSpec,
            IFindFileSystem findFileSystem)
        {
            // The mount-point check uses the client path as given, while the components are built
            // from the form that FixDrivePath.Fix returns.
            if (!CleanDirectoryIfExistsAndEmpty(wkInfo.Name, wkInfo.ClientPath))
                return null;

            string normalizedWkPath = FixDrivePath.Fix(wkInfo.ClientPath);

            BuildFileSystemComponents.Components components =
                BuildFileSystemComponents.Create(
                    initialTreeSpec, mPlasticApi,
                    mShowNotification,
                    wkInfo.Id, mStoragePath, normalizedWkPath,
                    sharedCache,
                    mDownloadThreadsCount,
                    WINFSP_NAME,
                    mGenerateMlBindings,
                    mTrainPredictionEngines,
                    mMaxPredictedFiles);

            // Periodic saving targets the same content instance and file path that the components
            // hold. It ends up inside PlasticFileSystemHost together with the file system.
            var autoSaveWorkspaceContent = FrequentlySaveWorkspaceContent.Build(
                components.WorkspaceContent,
                components.WorkspaceContentFilePath,
                mWorkspaceContentAutoSavePeriod);

            // The file system receives this source and the prefetch downloader receives its token,
            // so a cancel issued through the source reaches that downloader.
            var cancelLaunchInitialUpdateStrategy = new CancellationTokenSource();
           
            var fileSystem = new PlasticFileSystem(
                wkInfo,
                components.WorkspaceContent,
                components.PlasticApi,
                components.WkLocalFiles,
                components.VirtualFiles,
                components.WkTree,
                components.WkChangesTree,
                components.PlasticSelector,
                components.PlasticSetSelectorProgress,
                sharedCache,
                components.CacheFileDownloader,
                components.RecordItemAccess,
                FlexibleBufferPool.Shared,
                mDownloadThreadsCount,
                mUnityDebugPrintLevel,
                findFileSystem,
                mShowNotification,
                cancelLaunchInitialUpdateStrategy);

            // The subscription needs the constructed file system, so it comes after its creation
            // and before the prefetch is queued.
            components.PlasticSelector.AddNotifyOnSelectorChanged(fileSystem);

            // A newly created workspace may fill the whole cache limit during prefetch, while a
            // loaded one gets 60% of it; see LaunchInitialUpdateStrategy.
            LaunchInitialUpdateStrategy(
                    components.IsNewlyCreated, components.WorkspaceContent.GetTree(),
                    sharedCache, mCacheMaxSizeInGb,
                    mInitialSizeToPrefetchInGb, mDownloadThreadsCount,
                    cancelLaunchInitialUpdateStrategy.Token);

            // The returned object carries the caller's wkInfo, not components.WorkspaceInfo, whose
            // path is the normalized one.
            return new PlasticFs(wkInfo, new PlasticFileSystemHost(fileSystem, autoSaveWorkspaceContent));
        }

        internal PlasticFs FromParams(
            FileCache sharedCache,
            string spec,
            Guid wkId,
            string drive,
            IFindFileSystem findFileSystem)
        {
            // No-drive mount is not supported anymore in Windows-FS since this is implemented by using
            // the CreateSymbolicLink2 function and it is only available from Win11 and mono
            // installs with lower versions of WinSdk may not make it.
            // If we need to use no-drive mounts again, we should implement them the same way as in the
            // OSX/Linux FUSE implementation.
            string normalizedWkPath = string.IsNullOrEmpty(drive) ? 
                                      GetFreeDriveLetter() : FixDrivePath.Fix(drive);

            // A bare drive such as y: has no file-name part, so the workspace name becomes
            // dynamicWk.
            string workspaceName = BuildFileSystemComponents.GetWorkspaceNameFromPath(normalizedWkPath);

            if (!CleanDirectoryIfExistsAndEmpty(workspaceName, normalizedWkPath))
                return null;

            // wkId may be empty here. In that case Create makes a new id, and
            // components.WorkspaceInfo, which is used below, carries the new id.
            BuildFileSystemComponents.Components components =
                BuildFileSystemComponents.Create(
                    spec, mPlasticApi,
                    mShowNotification,
                    wkId, mStoragePath, normalizedWkPath,
                    sharedCache,
                    mDownloadThreadsCount,
                    WINFSP_NAME,
                    mGenerateMlBindings,
                    mTrainPredictionEngines,
                    mMaxPredictedFiles);

            var autoSaveWorkspaceContent = FrequentlySaveWorkspaceContent.Build(
                components.WorkspaceContent,
                components.WorkspaceContentFilePath,
                mWorkspaceContentAutoSavePeriod);

            if (components.IsNewlyCreated)
            {
                // workspace content is always created in version 0 and it 
                // has to be increased to let the cloud clients know that there 
                // is a local workspace that can be synchronized
                components.WorkspaceContent.IncreaseVersion();
            }

            var cancelLaunchInitialUpdateStrategy = new CancellationTokenSource();

            var fileSystem = new PlasticFileSystem(
                components.WorkspaceInfo,
                components.WorkspaceContent,
                components.PlasticApi,
                components.WkLocalFiles,
                components.VirtualFiles,
                components.WkTree,
                components.WkChangesTree,
                components.PlasticSelector,
                components.PlasticSetSelectorProgress,
                sharedCache,
                components.CacheFileDownloader,
                components.RecordItemAccess,
                FlexibleBufferPool.Shared,
                mDownloadThreadsCount,
                mUnityDebugPrintLevel,
                findFileSystem,
                mShowNotification,
                cancelLaunchInitialUpdateStrategy);

            components.PlasticSelector.AddNotifyOnSelectorChanged(fileSystem);

            LaunchInitialUpdateStrategy(
                    components.IsNewlyCreated, components.WorkspaceContent.GetTree(),
                    sharedCache, mCacheMaxSizeInGb,
                    mInitialSizeToPrefetchInGb, mDownloadThreadsCount,
                    cancelLaunchInitialUpdateStrategy.Token);

            return new PlasticFs(components.WorkspaceInfo, new PlasticFileSystemHost(fileSystem, autoSaveWorkspaceContent));
        }

        /// <summary>
        /// True when strictly more than the configured period has passed since deleted. The
        /// difference is taken against local DateTime.Now, so deleted has to be a local time for
        /// the comparison to hold.
        /// </summary>
        internal bool ShouldDeleteWorkspaceStorage(DateTime deleted)
        {
            return (DateTime.Now - deleted) > mDeletedWorkspaceStoragePeriod;
        }

        /// <summary>
        /// Removes the storage folder recursively, locating it through the same Guid mapping used
        /// at mount time. Any failure is logged, with the inner exception's message appended, and
        /// reported as false instead of being thrown.
        /// </summary>
        internal bool TryDeleteWorkspaceStorage(Guid id)
        {
            try
            {
                string workspaceStoragePath = BuildFileSystemComponents.GetWorkspaceStoragePath(
                    mStoragePath, id);

                Directory.Delete(workspaceStoragePath, true);

                return true;
            }
            catch (Exception e)
            {
                string exceptionMessage = e.Message;

                if (e.InnerException != null)
                    exceptionMessage = exceptionMessage + " " + e.InnerException.Message;

                mLog.ErrorFormat(
                    "Could not delete workspace storage '{0}': {1}",
                    id, exceptionMessage);

                return false;
            }
        }

        /// <summary>
        /// Converts the size settings to bytes and queues InitialUpdateStrategy.Run on the thread
        /// pool; this method returns at once.
        /// </summary>
        private static void LaunchInitialUpdateStrategy(
            bool isNewlyCreated,
            Node tree,
            FileCache fileCache,
            int cacheMaxSizeInGb,
            int initialSizeToPrefetchInGb,
            short downloaderThreadsCount,
            CancellationToken token)
        {
            // With cacheMaxSizeInGb at 10 the limit is 10 units. A workspace that was loaded
            // rather than created keeps 60% of that, or 6 units, after the cast truncates any
            // fraction.
            ulong cacheMaximumSize = ((ulong)cacheMaxSizeInGb) * CachedFileDataInfo.ONE_GIBIBYTE;
            // Casting one factor to long makes the whole product a long, so a large count does not
            // overflow int arithmetic.
            long maximumInitialPrefetchSize = initialSizeToPrefetchInGb * ((long)CachedFileDataInfo.ONE_GIBIBYTE);

            if (!isNewlyCreated)
                cacheMaximumSize = (ulong)(cacheMaximumSize * 0.6);

            ThreadPool.QueueUserWorkItem(InitialUpdateStrategy.Run, new InitialUpdateStrategy.Info(
                tree,
                maximumInitialPrefetchSize,
                cacheMaximumSize,
                new UpdateFileCache(fileCache),
                new UpdateFileDownloader(fileCache, downloaderThreadsCount, token)));
        }

        /// <summary>
        /// Returns true when the mount point can be used. A missing path passes unchanged, broken
        /// and empty directories are deleted, and non-empty ones are moved to a free sibling name
        /// with an info notice. It returns false, after showing an error, for a path with no
        /// parent, a failed move or a failed delete.
        /// </summary>
        bool CleanDirectoryIfExistsAndEmpty(string wkName, string path)
        {
            if (!Directory.Exists(path))
                return true;

            string parentPath = PathHelper.GetParentPath(path, Path.DirectorySeparatorChar);

            // A path for which GetParentPath yields nothing is rejected without being touched.
            if (string.IsNullOrEmpty(parentPath))
            {
                LogAndShowGenericError(
                    Localization.Name.UnableToUseRootDirOfAlreadyExistingDrive,
                    wkName, path);

                return false;
            }

            var targetDirInfo = new DirectoryInfo(path);

            // This check runs before the contents are listed, because listing a broken directory
            // throws.
            if (IsBrokenDirectory(targetDirInfo))
                return TryDelete(wkName, targetDirInfo);

            // Any file or subdirectory counts. The directory is moved aside instead of deleted, so
            // its contents are kept.
            if (targetDirInfo.GetDirectories().Any() || targetDirInfo.GetFiles().Any())
            {
                string outDirPath = GetFreeDstDirectoryPath(path);

                if (TryDirectoryMove(path, outDirPath))
                {
                    LogAndShowInfo(
                        Localization.Name.NonEmptyDirectoryRenamedOnMountTitle,
                        Localization.Name.NonEmptyDirectoryRenamedOnMount, path, outDirPath);
                    return true;
                }

                LogAndShowGenericError(
                    Localization.Name.DirectoryExistsAndNotEmpty,
                    wkName, path);

                return false;
            }

            // Only an empty directory reaches this point. DirectoryInfo.Delete without the
            // recursive flag removes only empty directories.
            return TryDelete(wkName, targetDirInfo);
        }

        /// <summary>
        /// Only DirectoryNotFoundException marks the directory as broken. Other exceptions from
        /// GetFiles, such as access errors, propagate to the caller.
        /// </summary>
        static bool IsBrokenDirectory(DirectoryInfo dirInfo)
        {
            try
            {
                // if it's a broken symlink this will throw
                // DirectoryNotFoundException
                dirInfo.GetFiles();

                return false;
            }
            catch (DirectoryNotFoundException)
            {
                return true;
            }
        }

        /// <summary>
        /// A failure is shown to the user together with the exception message and returned as false
        /// rather than thrown.
        /// </summary>
        bool TryDelete(string wkName, DirectoryInfo dirInfo)
        {
            try
            {
                dirInfo.Delete();
                return true;
            }
            catch (Exception ex)
            {
                LogAndShowGenericError(
                    Localization.Name.UnableToUseAlreadyExistingPathAsMountPoint,
                    wkName, dirInfo.FullName, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Appends ~moved and a counter starting at 0 until no directory with that name exists. For
        /// D:\wk it tries D:\wk~moved0, then D:\wk~moved1, and so on.
        /// </summary>
        static string GetFreeDstDirectoryPath(string srcPath)
        {
            int iteration = 0;

            string dstPath;
            do
            {
                dstPath = string.Format("{0}~moved{1}", srcPath, iteration++);
            } while (Directory.Exists(dstPath));

            return dstPath;
        }

        /// <summary>
        /// On failure it logs the error, writes the stack trace at debug level and returns false,
        /// so the caller reports the directory as not empty.
        /// </summary>
        static bool TryDirectoryMove(string sourceDirPath, string destinationDirPath)
        {
            try
            {
                Directory.Move(sourceDirPath, destinationDirPath);
                return true;
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Could not move non-empty directory '{0}' to '{1}' while trying to mount a workspace: {2}",
                    sourceDirPath, destinationDirPath, ex.Message);
                mLog.DebugFormat("StackTrace:{0}{1}", Environment.NewLine, ex.StackTrace);

                return false;
            }
        }

        /// <summary>
        /// Scans from z down to d and returns the first letter that no existing drive uses, in the
        /// form x: with no separator. It returns null when every letter from d to z is taken.
        /// </summary>
        static string GetFreeDriveLetter()
        {
            DriveInfo[] drives = DriveInfo.GetDrives();
            char driveLetter = 'z';

            // Avoid the first 3 letters use since they are reserved for real drives:
            //    A:\  floppy disk
            //    B:\  floppy disk
            //    C:\  main disk
            while (driveLetter > 'c')
            {
                string driveLetterPath = driveLetter + ":\\";

                bool driveLetterInUse = false;
                foreach (DriveInfo drive in drives)
                {
                    // Drive names take the form C:\ in upper case, so they are lowercased to match
                    // the lowercase candidate path.
                    if (drive.Name.ToLower() == driveLetterPath)
                    {
                        driveLetterInUse = true;
                        break;
                    }
                }

                if (!driveLetterInUse)
                    return driveLetter + ":";

                driveLetter--;
            }
            return null;
        }

        /// <summary>
        /// Each message is both logged and shown to the user through IShowNotification.
        /// LogAndShowGenericError below does the same with the fixed generic error title.
        /// </summary>
        void LogAndShowInfo(
            Localization.Name titleName,
            Localization.Name messageName,
            params string[] args)
        {
            Localization localization = Localization.Get();
            string title = localization.GetString(titleName);
            string message = localization.GetString(messageName, args);

            mLog.Info(message);
            mShowNotification.ShowInfo(title, message);
        }

        void LogAndShowGenericError(
            Localization.Name messageName,
            params string[] args)
        {
            Localization localization = Localization.Get();
            string title = localization.GetString(Localization.Name.GenericErrorTitle);
            string message = localization.GetString(messageName, args);

            mLog.Error(message);
            mShowNotification.ShowError(title, message);
        }

        /// <summary>
        /// Passed as fsName into every components build this class performs.
        /// </summary>
        const string WINFSP_NAME = "winfsp";

        static readonly ILog mLog = LogManager.GetLogger("BuildPlasticFsDrive");

        readonly PlasticAPI mPlasticApi;

        readonly string mStoragePath;
        readonly TimeSpan mWorkspaceContentAutoSavePeriod;
        readonly short mDownloadThreadsCount;
        readonly int mCacheMaxSizeInGb;
        readonly int mInitialSizeToPrefetchInGb;
        readonly int mUnityDebugPrintLevel;
        readonly int mMaxPredictedFiles;
        readonly TrainPredictionEngines mTrainPredictionEngines;
        readonly TimeSpan mDeletedWorkspaceStoragePeriod;
        readonly GenerateMlBindings mGenerateMlBindings;
        readonly IShowNotification mShowNotification;
    }
}
