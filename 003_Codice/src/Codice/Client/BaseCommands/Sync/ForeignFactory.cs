/*
 * Holds one process-wide factory that builds and caches connections to the foreign system named by
 * the sync settings. Initialize must run before Get, because Get returns the last created
 * instance, or null before any was created. Each getter checks the settings' type and throws when
 * it does not match. The generic puller and pusher are built only for "p4", and the dedicated
 * puller and pusher only for "git". Built objects are cached, so later calls return the first one
 * built, and Dispose releases every one that was created.
 */
using System;

using Codice.Foreign;

namespace Codice.Client.BaseCommands.Sync
{
    internal class ForeignFactory
    {
        static ForeignFactory mInstance = null;

        IForeignPuller mForeignPuller = null;
        IForeignPusher mForeignPusher = null;
        GitPusher mGitPusher = null;
        GitPuller mGitPuller = null;

        SyncSettings mSyncSettings = null;
        IForeignChangesetProvider mForeignRevisionResolver = null;
        StatusContainer mStatusContainer = null;
        TraceInfo mTraceInfo = null;

        /// <summary>
        /// Replaces any earlier instance without disposing the objects it had built.
        /// </summary>
        internal static void Initialize(SyncSettings settings, IForeignChangesetProvider resolver, StatusContainer container)
        {
            mInstance = new ForeignFactory(settings, resolver, container);
        }
        internal static ForeignFactory Get()
        {
            return mInstance;
        }

        internal IForeignPuller GetForeignPuller()
        {
            // Cached after the first successful build, so the settings are read only once.
            if (mForeignPuller != null)
                return mForeignPuller;

            // Only the connection time of the first build is added to the timer; a cached puller
            // adds nothing.
            int initialTime = System.Environment.TickCount;
            switch (mSyncSettings.Type)
            {
                case "p4":
                    mForeignPuller = ForeignP4Puller.Build(mSyncSettings.Url,
                        mSyncSettings.RootPath, mSyncSettings.User, mSyncSettings.Password,
                        mSyncSettings.ExcludedFoldersFile, mSyncSettings.bIsCaseInsensitive,
                        mSyncSettings.bContinueOnP4Error, mTraceInfo, mSyncSettings.P4Threads);
                    break;
                default:
                    string error = BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.BisyncInvalidScm);
                    // This message ends with the unsupported type, while the other getters throw
                    // without it.
                    throw new Exception(string.Format(error + " {0}", mSyncSettings.Type));
            }
            SyncTimer.Get().UpdateTimer(SyncTimer.SyncTimerTypes.ConnectForeignSCM, initialTime);

            return mForeignPuller;
        }

        /// <summary>
        /// lastCset is used only by the first call that builds the pusher; once it is cached, later
        /// values are ignored.
        /// </summary>
        internal IForeignPusher GetForeignPusher(ForeignCsetEquivalence lastCset)
        {
            if (mForeignPusher != null)
                return mForeignPusher;

            switch (mSyncSettings.Type)
            {
                case "p4":
                    mForeignPusher = ForeignP4Pusher.Build(
                        lastCset == null ? 1 : lastCset.ForeignCset, // 1 bc #cs=0 is invalid in P4
                        mSyncSettings.Url,
                        mSyncSettings.RootPath, mSyncSettings.User, mSyncSettings.Password,
                        mSyncSettings.bBypassMetadataToComment, mSyncSettings.CommentSeparator,
                        mSyncSettings.CustomTmpWkPath, mSyncSettings.bIsCaseInsensitive,
                        mSyncSettings.bDontRemoveWorkspace, mSyncSettings.bContinueOnP4Error,
                        mSyncSettings.P4Threads);
                    break;
                default:
                    string error = BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.BisyncInvalidScm);
                    throw new Exception(error);
            }

            return mForeignPusher;
        }

        internal GitPuller GetGitPuller()
        {
            if (mGitPuller != null)
                return mGitPuller;

            switch (mSyncSettings.Type)
            {
                case "git":
                    mGitPuller = GetGitPullerInstance();
                    break;
                default:
                    string error = BaseCommandsLocalization
                        .GetString(BaseCommandsLocalization.Name.BisyncInvalidScm);
                    throw new Exception(error);
            }

            return mGitPuller;
        }

        /// <summary>
        /// The revision resolver and status container passed to Initialize are handed to the puller
        /// along with the settings' credentials and LFS flag.
        /// </summary>
        GitPuller GetGitPullerInstance()
        {
            return ForeignGit.GetPuller(
                mSyncSettings.Url,
                mSyncSettings.User,
                mSyncSettings.Password,
                mForeignRevisionResolver,
                mStatusContainer,
                mTraceInfo,
                mSyncSettings.bUseGitLfs);
        }

        internal GitPusher GetGitPusher()
        {
            if (mGitPusher != null)
                return mGitPusher;

            switch (mSyncSettings.Type)
            {
                case "git":
                    mGitPusher = GetNewGitPusher();
                    break;
                default:
                    string error = BaseCommandsLocalization
                        .GetString(BaseCommandsLocalization.Name.BisyncInvalidScm);
                    throw new Exception(error);
            }

            return mGitPusher;
        }

        /// <summary>
        /// Builds a new pusher on every call without caching it, unlike GetGitPusher, so Dispose
        /// does not release the objects returned here.
        /// </summary>
        internal GitPusher GetNewGitPusher()
        {
            return ForeignGit.GetPusher(
                mSyncSettings.Url,
                mSyncSettings.User,
                mSyncSettings.Password,
                mStatusContainer,
                mSyncSettings.bUseGitLfs);
        }

        /// <summary>
        /// Disposes each object that was built and is still referenced by a field.
        /// </summary>
        internal void Dispose()
        {
            if (mForeignPuller != null)
                mForeignPuller.Dispose();
            if (mForeignPusher != null)
                mForeignPusher.Dispose();
            if (mGitPusher != null)
                mGitPusher.Dispose();
            if (mGitPuller != null)
                mGitPuller.Dispose();
        }

        ForeignFactory(
            SyncSettings settings,
            IForeignChangesetProvider resolver,
            StatusContainer container)
        {
            mSyncSettings = settings;
            mForeignRevisionResolver = resolver;
            mStatusContainer = container;
            // Trace settings are built once here and shared by the "p4" and "git" pullers.
            mTraceInfo = new TraceInfo(mSyncSettings.bIncludeTrace, mSyncSettings.CommentSeparator);
        }
    }
}
