/*
 * Keeps one watcher-based node reader per workspace, keyed by client path, in a process-wide
 * singleton. GetWorkspaceWatcherFsReader creates and caches a reader on first request and starts
 * it, CleanWorkspaceFsNodeReader removes and closes one, and Shutdown stops them all. Every public
 * lookup first checks availability: the disable flag, a non-null workspace and the client config
 * switch. The dictionary and the Mac builder are read and written under mSyncLock.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;

using Codice.CM.Common;
using Codice.LogWrapper;
using Codice.Utils;
using Codice.Client.Common.FsNodeReaders.Watcher;

namespace Codice.Client.Common.FsNodeReaders
{
    public class WorkspaceWatcherFsNodeReadersCache
    {
        public static WorkspaceWatcherFsNodeReadersCache Get()
        {
            return mInstance;
        }

        /// <summary>
        /// Only looks up an existing reader; it never creates one.
        /// </summary>
        public bool TryGetWorkspaceFsNodeReader(
            WorkspaceInfo wkInfo, out IWatcherFsReader watcher)
        {
            watcher = null;

            if (!IsWatcherAvailable(mIsWatcherDisabled, wkInfo,
                GetMacFsWatcherBuilder()))
            {
                return false;
            }

            lock (mSyncLock)
            {
                return mWatcherReaders.TryGetValue(wkInfo.ClientPath, out watcher);
            }
        }

        /// <summary>
        /// Falls back to the default reader when no watcher is available, so callers get a reader
        /// either way.
        /// </summary>
        public FsReader.IFsNodeReader GetWorkspaceFsNodeReader(
            WorkspaceInfo wkInfo,
            IBuildIsRelevantNewChange buildIsRelevantNewChange)
        {
            IWatcherFsReader watcher = GetWorkspaceWatcherFsReader(
                wkInfo, buildIsRelevantNewChange);

            return watcher == null ?
                DefaultFsNodeReader.GetDefaultReader() : watcher;
        }

        public IWatcherFsReader GetWorkspaceWatcherFsReader(
            WorkspaceInfo wkInfo,
            IBuildIsRelevantNewChange buildIsRelevantNewChange)
        {
            IMacFsWatcherBuilder macFsWatcherBuilder = GetMacFsWatcherBuilder();

            if (!IsWatcherAvailable(mIsWatcherDisabled, wkInfo,
                macFsWatcherBuilder))
            {
                return null;
            }

            // Records whether this call built the reader, so only the creator starts it.
            bool isNewWatcher = false;
            IWatcherFsReader result;

            lock (mSyncLock)
            {
                if (!mWatcherReaders.TryGetValue(wkInfo.ClientPath,
                    out result))
                {
                    // Built inside the lock so concurrent first requests for one path produce a
                    // single reader; on Windows the relevance check is built with the variant that
                    // ignores changed directories.
                    result = BuildWatcherFsReader(
                        wkInfo,
                        DefaultFsNodeReader.GetDefaultReader(),
                        macFsWatcherBuilder,
                        PlatformIdentifier.IsWindows() ?
                        buildIsRelevantNewChange.BuildIgnoringChangedDirs(wkInfo) :
                        buildIsRelevantNewChange.Build(wkInfo));
                    mWatcherReaders[wkInfo.ClientPath] = result;
                    isNewWatcher = true;
                }
            }

            // HACK: We need to wait a bit to ensure that macFsWatcher gets the
            // target path and is watching for it.
            if (PlatformIdentifier.IsMac())
            {
                // NOTE: The hack doesn't need to be done on every watcher creation,
                // but only on the first one; the FSEvents mechanism "just works"
                // after a while.
                Thread.Sleep(20);
            }

            // We need to start watching after the external call to set the
            // last access, because otherwise the first check of
            // IsWorkspaceContentChanged could fail due to the initial scanning
            // of the workspace
            if (isNewWatcher)
                result.StartWatching();

            return result;
        }

        public void CleanWorkspaceFsNodeReader(WorkspaceInfo wkInfo)
        {
            if (!IsWatcherAvailable(
                mIsWatcherDisabled,
                wkInfo,
                GetMacFsWatcherBuilder()))
            {
                return;
            }

            IWatcherFsReader watcher;

            // The entry is removed under the lock, and Close runs after the lock is released, so
            // other callers are not held while the watcher closes.
            lock (mSyncLock)
            {
                if (!mWatcherReaders.TryGetValue(wkInfo.ClientPath, out watcher))
                    return;

                mWatcherReaders.Remove(wkInfo.ClientPath);
            }

            watcher.Close();
        }

        public bool IsWatcherEnabled(WorkspaceInfo wkInfo)
        {
            return IsWatcherAvailable(mIsWatcherDisabled,
                wkInfo,
                GetMacFsWatcherBuilder());
        }

        public void SetMacFsWatcherBuilder(IMacFsWatcherBuilder macFsWatcherBuilder)
        {
            lock (mSyncLock)
            {
                mMacFsWatcherBuilder = macFsWatcherBuilder;
            }
        }

        /// <summary>
        /// Passes the workspace path and its config dir path to BuildWatcher, then wraps the result
        /// with the default reader and relevance check; returns null if no watcher comes back.
        /// </summary>
        public static IWatcherFsReader BuildWatcherFsReader(
            WorkspaceInfo wkInfo,
            FsReader.IFsNodeReader defaultReader,
            IMacFsWatcherBuilder macFsWatcherBuilder,
            IIsRelevantNewChange isRelevantNewChange)
        {
            string wkConfigDir = Path.Combine(wkInfo.ClientPath,
                ClientConfig.Get().GetWkConfigDir());
            WatcherFsNodeReader.IFsWatcher watcher = BuildWatcher(
                wkInfo.ClientPath, wkConfigDir, macFsWatcherBuilder);

            if (watcher == null)
                return null;

            return new WatcherFsNodeReader(
                wkInfo.ClientPath,
                wkInfo.IsDynamic,
                defaultReader,
                watcher,
                isRelevantNewChange);
        }

        /// <summary>
        /// Once set, every lookup reports no watcher; readers already cached stay in the map until
        /// Shutdown.
        /// </summary>
        public void DisableWatcher()
        {
            mIsWatcherDisabled = true;
        }

        /// <summary>
        /// Checks run cheapest first, and the config switch is read only when the earlier checks
        /// pass.
        /// </summary>
        private static bool IsWatcherAvailable(bool isWatcherDisabled,
            WorkspaceInfo wkInfo, IMacFsWatcherBuilder macFsWatcherBuilder)
        {
            if (isWatcherDisabled)
                return false;

            // If the path is a workspace subdirectory, then the options won't
            // be found among the cached ones
            if (wkInfo == null)
                return false;

            if (!ClientConfig.Get().IsWatcherEnabled())
                return false;

            return true;
        }

        /// <summary>
        /// Constructs a DotNetFsWatcher on the workspace and config dir paths.
        /// </summary>
        private static WatcherFsNodeReader.IFsWatcher BuildWatcher(
            string wkPath, string wkConfigDir,
            IMacFsWatcherBuilder macFsWatcherBuilder)
        {
            // DotNet watcher
            return new DotNetFsWatcher(wkPath, wkConfigDir);
        }

        /// <summary>
        /// Calls Shutdown on each reader and empties the map in one locked step, so no new reader
        /// can be added midway.
        /// </summary>
        internal void Shutdown()
        {
            lock (mSyncLock)
            {
                foreach (IWatcherFsReader watcher in mWatcherReaders.Values)
                    watcher.Shutdown();

                mWatcherReaders.Clear();
            }
        }

        /// <summary>
        /// Created eagerly by the static initializer; the private constructor makes Get the only
        /// way to reach it.
        /// </summary>
        private static readonly WorkspaceWatcherFsNodeReadersCache mInstance
            = new WorkspaceWatcherFsNodeReadersCache();

        private IMacFsWatcherBuilder mMacFsWatcherBuilder;
        private object mSyncLock = new object();
        private bool mIsWatcherDisabled = false;

        /// <summary>
        /// Keys compare with PathHelper's path comparer, so paths that are equal under its rules
        /// share one reader.
        /// </summary>
        private Dictionary<string, IWatcherFsReader> mWatcherReaders =
            new Dictionary<string, IWatcherFsReader>(PathHelper.GetPathComparer());

        private WorkspaceWatcherFsNodeReadersCache()
        {
        }

        private IMacFsWatcherBuilder GetMacFsWatcherBuilder()
        {
            lock (mSyncLock)
            {
                return mMacFsWatcherBuilder;
            }
        }

        /// <summary>
        /// Supplies an IFsWatcher for a workspace path and its config dir; it is stored through
        /// SetMacFsWatcherBuilder.
        /// </summary>
        public interface IMacFsWatcherBuilder
        {
            WatcherFsNodeReader.IFsWatcher Build(
                string wkPath,
                string wkConfigDir);
        }
    }
}
