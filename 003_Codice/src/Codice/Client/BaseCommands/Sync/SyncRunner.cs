/*
 * Runs one synchronization between a local repository and a foreign SCM: git, P4 multibranch, or a
 * per-branch sync for any other type. The run happens either on a pool thread through Run or
 * inline through Sync. Sync optionally upgrades the stored mappings, then RunSync takes a storage
 * lock, opens the SyncStorage, replaces mSettings with the settings checked against what was
 * stored, initializes ForeignFactory and dispatches on the type. Each per-type method works out a
 * SyncStatus, reports it through NotifyInitialStatus, pulls before it pushes, and saves settings
 * in a finally. Progress and caught errors go into the shared StatusContainer, and HasFinished
 * turns true at the very end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

using LibGit2Sharp;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Sync;
using Codice.CM.Interfaces;
using Codice.Client.BaseCommands;
using Codice.Client.BaseCommands.Sync.Settings.Git;
using Codice.Client.BaseCommands.Sync.Storage;
using Codice.Client.BaseCommands.Sync.Xlinks.Git.Translators;
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.Client.Common.Threading;
using Codice.Foreign;
using Codice.Foreign.P4;
using Codice.Foreign.P4.Tasks.CommandLine;
using Codice.LogWrapper;
using Codice.Utils;

namespace Codice.Client.BaseCommands.Sync
{
    /// <summary>
    /// Callers drive a run with Sync, or with Run for a pool thread. They follow its progress
    /// through StatusContainer, HasFinished and HasFailed.
    /// </summary>
    public class SyncRunner
    {
        public StatusContainer StatusContainer
        {
            get { return mStatusContainer; }
        }

        /// <summary>
        /// The worker thread writes this flag while other threads poll it, so both accessors take
        /// mLock. It becomes true only in FinalizeSync, after the foreign factory has been
        /// disposed.
        /// </summary>
        public bool HasFinished
        {
            get
            {
                lock (mLock)
                {
                    return mbHasFinished;
                }
            }
            private set
            {
                lock (mLock)
                {
                    mbHasFinished = value;
                }
            }
        }

        /// <summary>
        /// True as soon as SetException has stored an exception, whether the run is still going or
        /// has finished.
        /// </summary>
        public bool HasFailed
        {
            get
            {
                lock (mLock)
                {
                    return mStatusContainer.Exception != null;
                }
            }
        }

        /// <summary>
        /// Reads mSettings, which CheckSettings replaces during RunSync, so the value can change
        /// once the run has started.
        /// </summary>
        public string Type { get { return mSettings.Type; } }

        /// <summary>
        /// Convenience overload: no local branch, no command notifier, not print-only, and the sync
        /// folder taken from the client configuration.
        /// </summary>
        public SyncRunner(
            RepositoryInfo repInfo,
            Utils.HashAlgorithmType hashAlgorithmType,
            SyncSettings settings)
            : this(
                repInfo,
                hashAlgorithmType,
                null,
                settings,
                null,
                false,
                ClientConfig.Get().GetClientConfigData().SyncFolder)
        {
        }

        /// <summary>
        /// When bJustPrint is set, the run only computes and reports the counts of changesets to
        /// pull and push. It never pulls or pushes.
        /// </summary>
        public SyncRunner(
            RepositoryInfo repInfo,
            Utils.HashAlgorithmType hashAlgorithmType,
            BranchInfo brInfo,
            SyncSettings settings,
            ICmdNotifier cmdNotifier,
            bool bJustPrint,
            string syncFolder)
        {
            mRepInfo = repInfo;
            mHashAlgorithmType = hashAlgorithmType;
            mLocalBranchInfo = brInfo;
            mCmdNotifier = cmdNotifier;
            mSettings = settings;
            mbJustPrint = bJustPrint;
            mSyncFolder = syncFolder;
        }

        /// <summary>
        /// Returns at once. Completion shows through HasFinished, and failure through HasFailed or
        /// StatusContainer.Exception, not through an exception thrown here.
        /// </summary>
        public void Run()
        {
            ThreadPool.QueueUserWorkItem(ThreadSync);
        }

        /// <summary>
        /// Caught exceptions are stored by SetException rather than rethrown, so callers must check
        /// HasFailed.
        /// </summary>
        public void Sync()
        {
            // Runs before the upgrade check and before RunSync, so both see this storage folder.
            SyncStorageFolder.SetStorageFolder(mSyncFolder);

            try
            {
                // The mapping upgrade runs before RunSync takes the storage lock.
                if (StorageUpgrader.IsUpgradeNeeded(mRepInfo, mSettings.Type))
                    RunMappingsUpgrade();

                RunSync(mSettings, mRepInfo);
            }
            catch (ForeignSCMInvalidCredentialsException)
            {
                // The caught exception's own message is dropped and replaced by the localized
                // invalid-credentials text.
                Exception ex = new ForeignSCMInvalidCredentialsException(
                    BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.BisyncInvalidCredentials));
                SetException(ex);
            }
            catch (ForeignSCMLocalizableException ex)
            {
                // The exception message is read as the name of a localization key, matched
                // case-insensitively. If it names no key, Enum.Parse throws, and that exception
                // leaves Sync once the finally has run.
                BaseCommandsLocalization.Name name = (BaseCommandsLocalization.Name)
                    Enum.Parse(typeof(BaseCommandsLocalization.Name), ex.Message, true);

                SetException(new ForeignSCMException(
                    string.Format(
                        BaseCommandsLocalization.GetString(name), ex.Arguments)));
            }
            catch (CmException ex)
            {
                CmSecurityAclException exAcl = ex as CmSecurityAclException;

                // Only an ACL failure on the chgowner permission is rewrapped, under the
                // ERROR_SYNC_NO_AUTHOR_PERMISSION key. Any other CmException is stored as it is.
                if (exAcl != null && exAcl.Permissions.Equals(Permissions.chgowner.ToString()))
                    ex = new CmClientException(exAcl, "ERROR_SYNC_NO_AUTHOR_PERMISSION");

                SetException(ex);
            }
            catch (Exception ex)
            {
                SetException(ex);
            }
            finally
            {
                // Runs on success and on failure alike, so HasFinished always ends up true, even
                // when an exception escapes a catch block.
                FinalizeSync();
            }
        }

        /// <summary>
        /// Adapter so Sync fits the thread-pool callback signature; the state argument is ignored.
        /// </summary>
        void ThreadSync(object state)
        {
            Sync();
        }

        void RunSync(
            SyncSettings settings,
            RepositoryInfo repInfo)
        {
            string workingPath = string.Empty;

            // The lock is keyed by sync type and repository GUID. It is released in the outer
            // finally, after the storage has been closed.
            StorageLock storageLock = StorageLock.Get(settings.Type, workingPath, repInfo.GUID);

            storageLock.Lock(string.Format(
                "The repository {0} is getting synchronized by other user. " +
                "Please try again later.", mRepInfo.Name));

            try
            {
                SyncStorage storage = SyncStorage.BuildSyncStorage(
                    settings.Type, workingPath, repInfo.GUID);
                try
                {
                    // CheckSettings must come first. InitializeSync hands mSettings to
                    // ForeignFactory, and the switch below reads the replaced mSettings.Type,
                    // while the git branch name still comes from the original settings parameter.
                    CheckSettings(storage);
                    InitializeSync(storage);

                    switch (mSettings.Type)
                    {
                        case "git":
                            RunGitSync(storage, settings.GitMainBranchName, mbJustPrint);
                            break;

                        case "p4multibranch":
                            RunP4MultibranchSync(
                                mRepInfo,
                                mHashAlgorithmType,
                                mSettings.Url,
                                mSettings.User,
                                mSettings.Password,
                                mSettings.P4MainBranchFolder,
                                mSettings.P4BranchesFolder,
                                mSettings.SkipP4BranchesFile,
                                mSettings.SkipP4PathsFile,
                                mSettings.SkipPlasticBranchesFile,
                                mSettings.bIsCaseInsensitive,
                                mSettings.bContinueOnP4Error,
                                !mSettings.bDontCheckMultiHead,
                                mSettings.CommentSeparator,
                                mSettings.bIncludeTrace,
                                mSettings.LastRevisionToPull,
                                mSettings.FirstRevisionToPull,
                                mSettings.bBypassMetadataToComment,
                                mSettings.P4Threads,
                                storage,
                                mStatusContainer,
                                mNotifier,
                                mCmdNotifier,
                                mbJustPrint);
                            break;

                        default:
                            RunBranchSync(storage, mbJustPrint);
                            break;
                    }

                    // The Completed phase is pushed only when the per-type method returns
                    // normally. An exception skips it and reaches the handlers in Sync.
                    SetCompleteStatus();
                }
                finally
                {
                    // The storage is closed before the lock's finally releases it, so a waiting
                    // run never opens storage that is still open.
                    storage.Close();
                }
            }
            finally
            {
                storageLock.Release();
            }
        }

        /// <summary>
        /// Flow: fetch references, resolve the main branch, build the mapper, xlink translator and
        /// revision storage, and compute which commits to pull and which changesets to push. Then
        /// pull, and after that push, whole or in chunks.
        /// </summary>
        void RunGitSync(
            SyncStorage storage,
            string gitMainBranchName,
            bool bJustPrint)
        {
            GitPuller puller = ForeignFactory.Get().GetGitPuller();

            // The ReceivingReferences phase is pushed before the references are fetched, so
            // progress reporting covers the fetch.
            SyncPhase phase = new SyncPhase(PhaseIdentifier.ReceivingReferences, true);
            mStatusContainer.Push(phase);
            ForeignReferences references = puller.GetRepositoryReferences();

            // Used only when the settings give no main branch name; it is then inferred from the
            // remote heads.
            if (string.IsNullOrEmpty(gitMainBranchName))
                gitMainBranchName = GetGitMainBranchName(references.Heads);

            SyncCommit.PlasticOwnerType plasticOwnerType = mSettings.OwnerType;

            GitBranchReferenceMapper branchMapper = new GitBranchReferenceMapper(
                storage, gitMainBranchName, new GitBranchReferenceMapperOperations(mRepInfo));

            GitConfig config = GitConfigManager.ReadGitConfig();

            GitXlinkTranslator.IgnoredEntries ignoredEntries =
                new GitXlinkTranslator.IgnoredEntries();

            ignoredEntries.GitUrls = config.GetSubmoduleGitUrlsToIgnore();
            ignoredEntries.RepNames = config.GetXlinkedRepositoryToIgnore();

            GitXlinkTranslator gitXlinkTranslator = new GitXlinkTranslator(
                mRepInfo,
                new ConfigRepositoryMapper(config),
                new RepositoryTranslatorPlasticOperationsBuilder(),
                ignoredEntries);

            GitRevisionStorage revisionStorage = GitRevisionStorage.Build(
                storage.GetStorageFolder());

            string skipGitPathsFile = mSettings.SkipGitPathsFile;

            // The skip list is read only when a file path is set and the file exists; each line is
            // one path. Otherwise an empty array is passed.
            string[] p4PathsToSkip = !String.IsNullOrEmpty(skipGitPathsFile) &&
                                      File.Exists(skipGitPathsFile) ?
                File.ReadAllLines(skipGitPathsFile) : new string[] {};

            GitSynchronizer synchronizer = new GitSynchronizer(
                mRepInfo,
                mHashAlgorithmType,
                puller,
                gitXlinkTranslator,
                branchMapper,
                revisionStorage,
                storage,
                mCmdNotifier,
                mStatusContainer,
                plasticOwnerType,
                mSettings.DiffOptions,
                p4PathsToSkip,
                mSettings.bDontCheckMultiHead);

            List<GitCommit> commitsToPull;
            List<ChangesetInfo> changesetsToPush;
            SyncStatus status = synchronizer.CalculateChangestsToSynchronize(
                references, gitMainBranchName, out commitsToPull, out changesetsToPush);

            NotifyInitialStatus(
                status, commitsToPull.Count, changesetsToPush.Count,
                mStatusContainer, mNotifier, mCmdNotifier, mbJustPrint);

            // The early return comes before the try, so post-sync operations do not run when
            // nothing is to be done or the run is print-only.
            if (bJustPrint || status == SyncStatus.Nothing)
                return;

            try
            {
                if (HasChangesToPull(status))
                {
                    // For Pull and Conflict the method returns right after pulling. The finally
                    // below still flushes and saves.
                    synchronizer.Pull(commitsToPull);

                    if (!HasChangesToPush(status))
                        return;

                    // The pull's progress is cleared and the status reset to Push, so the push
                    // reports its own phases from a clean container.
                    mStatusContainer.Clean();
                    SetInitialPhase(SyncStatus.Push, mStatusContainer);
                }

                if (mSettings.bIncludeTrace)
                {
                    AddTraceIntoChangesetComment(mRepInfo,
                        changesetsToPush, mSettings.CommentSeparator);
                }

                // A chunk size of 0 pushes everything in one call. Any other value pushes in
                // chunks and hands RunPostSyncOperations to PushInChunks as a callback.
                if (mSettings.GitPushChunkSize == 0)
                    mStatusContainer.Result.PushResult = synchronizer.Push(changesetsToPush);
                else
                    mStatusContainer.Result.PushResult = synchronizer.PushInChunks(
                    changesetsToPush, mSettings.GitPushChunkSize,
                    () => RunPostSyncOperations(
                        mRepInfo, storage, revisionStorage, mSettings));
            }
            finally
            {
                // Runs even when the pull or the push throws, so caches, storage and settings are
                // flushed and saved for whatever was synced before the failure.
                RunPostSyncOperations(
                    mRepInfo, storage, revisionStorage, mSettings);
            }
        }

        /// <summary>
        /// Exact, case-sensitive names. Heads {main, dev} give "main"; {main, master} give
        /// "master"; heads with neither give "master".
        /// </summary>
        string GetGitMainBranchName(IList<ForeignReference> heads)
        {
            bool bHasMain = false;
            bool bHasMaster = false;

            foreach (ForeignReference head in heads)
            {
                if (head.Name == "main")
                    bHasMain = true;

                if (head.Name == "master")
                    bHasMaster = true;
            }

            return bHasMain && !bHasMaster ? "main" : "master";
        }

        /// <summary>
        /// Order: revision caches are flushed first, then the storage, then the settings are saved
        /// locally, and last the URL is recorded on the server.
        /// </summary>
        static void RunPostSyncOperations(
            RepositoryInfo repInfo,
            SyncStorage storage,
            GitRevisionStorage revisionStorage,
            SyncSettings settings)
        {
            revisionStorage.FlushCaches();
            storage.Flush();
            storage.SaveRepositorySettings(settings);
            ServerSyncStorage.SetRepositorySettings(repInfo, settings.Url);
        }

        /// <summary>
        /// Static: every input comes through its parameters. The caller passes !bDontCheckMultiHead
        /// as bCheckMultihead.
        /// </summary>
        static void RunP4MultibranchSync(
            RepositoryInfo repInfo,
            Utils.HashAlgorithmType hashAlgorithmType,
            string url,
            string user,
            string password,
            string mainBranchFolder,
            string branchesFolder,
            string skipP4BranchesFile,
            string skipP4PathsFile,
            string skipPlasticBranchesFile,
            bool bIsCaseSensitive,
            bool bContinueOnP4Error,
            bool bCheckMultihead,
            string commentSeparator,
            bool bIncludeTrace,
            int lastRevisionToPull,
            int firstRevisionToPull,
            bool bBypassMetadataToComment,
            int p4Threads,
            SyncStorage storage,
            StatusContainer statusContainer,
            SyncNotifier syncNotifier,
            ICmdNotifier cmdNotifier,
            bool bJustPrint)
        {
            string rootFolder = P4DepotPaths.GetRootFolder(
                mainBranchFolder, branchesFolder);

            P4Params p4Params = new P4Params(string.Empty, url, user, password);

            P4Provider p4Provider = new P4Provider(
                url, rootFolder, user, password,
                bContinueOnP4Error, p4Threads);

            int lastChangelistIdInP4 =
                p4Provider.GetLastChangelistIdForPath(rootFolder);

            // -1 means no upper limit. With the P4 head at 150, a limit of 120 lowers the target
            // to 120, while a limit of 200 leaves it at 150.
            if (lastRevisionToPull != -1 && lastRevisionToPull < lastChangelistIdInP4)
            {
                lastChangelistIdInP4 = lastRevisionToPull;
            }

            int lastSyncedP4ChangelistId =
                storage.LoadP4MultibranchLastSynchronizedChangelistId();

            bool bTagPreviousCommit = false;

            // Raises the stored starting point to at least firstRevisionToPull. Stored 10 and
            // first 50 give 50; stored 80 and first 50 keep 80. bTagPreviousCommit is set in both
            // cases.
            if (firstRevisionToPull > 0)
            {
                lastSyncedP4ChangelistId = System.Math.Max(lastSyncedP4ChangelistId, firstRevisionToPull);
                bTagPreviousCommit = true;
            }


            // The boolean argument is true when no branches folder is configured.
            P4CalculateChangesetsToSynchronize.Result result =
                P4CalculateChangesetsToSynchronize.Calculate(
                    repInfo,
                    skipPlasticBranchesFile,
                    lastChangelistIdInP4,
                    lastSyncedP4ChangelistId,
                    String.IsNullOrEmpty(branchesFolder),
                    storage);

            SyncStatus status = result.GetSyncStatus();

            NotifyInitialStatus(
                status,
                result.IncomingCsetsCount,
                result.OutgoingCsets.Count,
                statusContainer,
                syncNotifier,
                cmdNotifier,
                bJustPrint);

            // The return comes before the try, so the P4 settings are not saved for a print-only
            // run or when nothing is to be done.
            if (bJustPrint || status == SyncStatus.Nothing)
                return;

            try
            {
                if (HasChangesToPull(status))
                {
                    P4ChangesetPuller.Pull(
                        repInfo,
                        hashAlgorithmType,
                        lastSyncedP4ChangelistId,
                        lastChangelistIdInP4,
                        rootFolder,
                        mainBranchFolder,
                        branchesFolder,
                        skipP4BranchesFile,
                        skipP4PathsFile,
                        50,
                        !bIsCaseSensitive,
                        p4Threads,
                        p4Params,
                        new TraceInfo(bIncludeTrace, commentSeparator),
                        storage,
                        SyncTimer.Get(),
                        statusContainer,
                        bTagPreviousCommit,
                        result.IncomingCsetsCount);

                    if (!HasChangesToPush(status))
                        return;

                    statusContainer.Clean();
                    SetInitialPhase(SyncStatus.Push, statusContainer);
                }

                // The multihead check runs only on the push path, after any pull.
                if (bCheckMultihead)
                {
                    P4CalculateChangesetsToSynchronize.
                        CheckMultiheads(repInfo, result.BranchesToPush);
                }

                P4ChangesetPusher.Push(
                    repInfo,
                    result.OutgoingCsets,
                    mainBranchFolder,
                    branchesFolder,
                    bIncludeTrace,
                    bBypassMetadataToComment,
                    commentSeparator,
                    !bIsCaseSensitive,
                    p4Threads,
                    p4Params,
                    storage,
                    SyncTimer.Get(),
                    statusContainer);
            }
            finally
            {
                // Runs on success and failure, so the URL and folder settings are stored even when
                // pull or push throws.
                storage.SaveP4MultibranchSettings(
                    url, mainBranchFolder, branchesFolder);
            }
        }

        /// <summary>
        /// The first list from the calculation is pulled and the second is pushed. The cancellation
        /// token wraps the command notifier and is also wired to Ctrl+C while pulling and pushing.
        /// </summary>
        void RunBranchSync(SyncStorage storage, bool bJustPrint)
        {
            List<ForeignChangeset> syncForeignChangesets;
            List<ChangesetInfo> changesetsToPull;

            CancellationToken cancellationToken = new CancellationToken(mCmdNotifier);

            BranchSynchronizer bisynchronizer = new BranchSynchronizer(
                mRepInfo,
                mLocalBranchInfo,
                storage,
                mCmdNotifier,
                mNotifier,
                mStatusContainer,
                mSettings,
                cancellationToken,
                mSettings.bDontCheckMultiHead);

            SyncStatus tatus = bisynchronizer.CalculateChangestsToSynchronize(
                out syncForeignChangesets,
                out changesetsToPull);

            NotifyInitialStatus(
                tatus, syncForeignChangesets.Count, changesetsToPull.Count,
                mStatusContainer, mNotifier, mCmdNotifier, mbJustPrint);

            if (bJustPrint || tatus == SyncStatus.Nothing)
                return;

            // The handler is attached only after the early return, and the finally detaches it so
            // the process-wide event does not keep this token.
            Console.CancelKeyPress += cancellationToken.Cancel;
            try
            {
                if (HasChangesToPull(tatus))
                {
                    bisynchronizer.Pull(syncForeignChangesets);

                    if (!HasChangesToPush(tatus))
                        return;

                    mStatusContainer.Clean();
                    SetInitialPhase(SyncStatus.Push, mStatusContainer);
                }

                if (mSettings.bIncludeTrace)
                {
                    AddTraceIntoChangesetComment(mRepInfo,
                        changesetsToPull, mSettings.CommentSeparator);
                }

                bisynchronizer.Push(changesetsToPull);
            }
            finally
            {
                // Branch settings are saved under the local branch id even when pull or push
                // fails.
                storage.SaveBranchSettings(
                    mLocalBranchInfo.Id, mSettings);
                Console.CancelKeyPress -= cancellationToken.Cancel;
            }
        }

        /// <summary>
        /// Conflict counts as a pull. The callers pull and then return, because HasChangesToPush is
        /// false for Conflict.
        /// </summary>
        static bool HasChangesToPull(SyncStatus status)
        {
            return status == SyncStatus.Conflict ||
                   status == SyncStatus.Pull ||
                   status == SyncStatus.PullAndPush;
        }

        static bool HasChangesToPush(SyncStatus status)
        {
            return status == SyncStatus.Push ||
                   status == SyncStatus.PullAndPush;
        }

        /// <summary>
        /// Edits each changeset's comment in place before it is pushed; null entries are skipped.
        /// Example: comment "Fix", changeset 42 → "Fix" + separator + "PlasticSCM cs:42@" + the
        /// repository spec display string.
        /// </summary>
        static void AddTraceIntoChangesetComment(
            RepositoryInfo repInfo,
            IEnumerable<ChangesetInfo> changesetsToPull,
            string commentSeparator)
        {
            foreach (ChangesetInfo cset in changesetsToPull)
            {
                if (cset == null)
                    continue;

                cset.Comment = string.Format("{0}{1}PlasticSCM cs:{2}@{3}",
                    cset.Comment,
                    commentSeparator,
                    cset.ChangesetId,
                    repInfo.GetRepSpec().ToDisplayString());
            }
        }

        /// <summary>
        /// ForeignFactory is process-wide and is set up here for this run; FinalizeSync disposes
        /// it. mNotifier exists only from this point on, so NotifyInitialStatus is reached only
        /// after this call.
        /// </summary>
        void InitializeSync(SyncStorage storage)
        {
            mForeignRevisionResolver = new ForeignChangesetProvider(storage);
            mNotifier = new SyncNotifier(mCmdNotifier);

            ForeignFactory.Initialize(
                mSettings,
                mForeignRevisionResolver,
                mStatusContainer);
        }

        /// <summary>
        /// Disposal errors are only logged, not stored, so they never make HasFailed true. The null
        /// check skips disposal when the factory getter returns no instance.
        /// </summary>
        void FinalizeSync()
        {
            try
            {
                if (ForeignFactory.Get() == null)
                    return;

                ForeignFactory.Get().Dispose();
            }
            catch (Exception ex)
            {
                LogException(ex);
            }
            finally
            {
                HasFinished = true;
            }
        }

        /// <summary>
        /// The status and SyncType phase are always set, even for Nothing. Counts are printed only
        /// with a command notifier and a status other than Nothing. Conflicts are signalled only
        /// when the run is not print-only.
        /// </summary>
        static void NotifyInitialStatus(
            SyncStatus status,
            int incomingCount,
            int outgoingCount,
            StatusContainer statusContainer,
            SyncNotifier syncNotifier,
            ICmdNotifier cmdNotifier,
            bool bJustPrint)
        {
            SetInitialPhase(status, statusContainer);

            if (status == SyncStatus.Nothing)
                return;

            if (cmdNotifier != null)
                NotifyChangesetChanges(incomingCount, outgoingCount, cmdNotifier);

            if (bJustPrint)
                return;

            if (status == SyncStatus.Conflict)
                syncNotifier.NotifyConflicts();
        }

        void LogException(Exception ex)
        {
            mLog.ErrorFormat("Error running sync: {0}. StackTrace:{1}{2}",
                ex.Message, Environment.NewLine, ex.StackTrace);
        }

        /// <summary>
        /// Example output: a blank line, "- 3 changesets to pull", "- 0 changesets to push", and a
        /// blank line.
        /// </summary>
        static void NotifyChangesetChanges(
            int incomingChangesetsCount,
            int outgoingChangesetsCount,
            ICmdNotifier cmdNotifier)
        {
            cmdNotifier.NotifyMessage(string.Empty);
            cmdNotifier.NotifyMessage("- " + incomingChangesetsCount.ToString() +
                " changesets to pull");
            cmdNotifier.NotifyMessage("- " + outgoingChangesetsCount.ToString() +
                " changesets to push");
            cmdNotifier.NotifyMessage(string.Empty);
        }

        /// <summary>
        /// A later call overwrites an earlier stored exception; every call is also logged.
        /// </summary>
        void SetException(Exception ex)
        {
            mStatusContainer.Exception = ex;
            LogException(ex);
        }

        void SetCompleteStatus()
        {
            SyncPhase complete = new SyncPhase(PhaseIdentifier.Completed, true);
            complete.SetAsCompleted();

            mStatusContainer.Push(complete);
        }

        /// <summary>
        /// Sets the status first, then pushes a SyncType phase that is already marked completed.
        /// </summary>
        static void SetInitialPhase(
            SyncStatus status,
            StatusContainer statusContainer)
        {
            SetStatus(status, statusContainer);

            SyncPhase phase = new SyncPhase(PhaseIdentifier.SyncType, true);
            phase.SetAsCompleted();
            statusContainer.Push(phase);
        }

        static void SetStatus(
            SyncStatus status,
            StatusContainer statusContainer)
        {
            // PullAndPush is shown as Pull because the pull runs first. After the pull, the
            // callers call SetInitialPhase with Push to switch the status.
            if (status == SyncStatus.PullAndPush)
            {
                statusContainer.Status = SyncStatus.Pull;
            }
            else
                statusContainer.Status = status;
        }

        void RunMappingsUpgrade()
        {
            // The phase is pushed before StorageUpgrader.Upgrade runs, so progress shows the
            // upgrade while it runs.
            SyncPhase upgradePhase = new SyncPhase(PhaseIdentifier.UpgradingMappings, false);
            mStatusContainer.Push(upgradePhase);

            StorageUpgrader.Upgrade(mRepInfo, mSettings.Type);
        }

        /// <summary>
        /// Replaces mSettings with the result of merging the given settings with stored ones. Git
        /// is keyed by repository, p4multibranch by the storage, and any other type by the local
        /// branch.
        /// </summary>
        void CheckSettings(SyncStorage storage)
        {
            if (mSettings.Type == "git")
            {
                mSettings = GetRepositorySettings(storage, mRepInfo);
            }
            else
            if (mSettings.Type == "p4multibranch")
            {
                mSettings = GetP4MultibranchSettings(storage, mRepInfo.Name);
            }
            else
                mSettings = GetBranchSettings(storage, mLocalBranchInfo);
        }

        SyncSettings GetRepositorySettings(
            SyncStorage storage,
            RepositoryInfo repInfo)
        {
            SyncRepositoryMapping mapping = ServerSyncStorage.GetRepositorySettings(mRepInfo);

            // Throws when the server already records a mapping for this repository under a
            // different repository GUID.
            if (mapping != null &&
                mapping.RepositoryGuid != mRepInfo.GUID)
            {
                throw new Exception(
                    string.Format(
                        BaseCommandsLocalization.GetString(
                            BaseCommandsLocalization.Name.SyncAlreadyReplicated),
                        mapping.RepSpecForDisplay, mapping.Url));
            }

            SyncSettings repositorySettings = storage.LoadRepositorySettings();

            return SyncSettingsChecker.CheckSettings(
                mSettings, repositorySettings, repInfo.Name, storage.GetStorageFolder());
        }

        SyncSettings GetBranchSettings(
            SyncStorage storage,
            BranchInfo brInfo)
        {
            SyncSettings branchSettings = storage.LoadBranchSettings(brInfo.Id);

            return SyncSettingsChecker.CheckSettings(
                mSettings, branchSettings, brInfo.Name, storage.GetStorageFolder());
        }

        SyncSettings GetP4MultibranchSettings(
            SyncStorage storage,
            string repName)
        {
            SyncSettings settings = storage.LoadP4MultibranchSettings();

            return SyncSettingsChecker.CheckSettings(
                mSettings, settings, repName, storage.GetStorageFolder());
        }

        bool mbHasFinished;
        bool mbJustPrint;

        RepositoryInfo mRepInfo;
        Utils.HashAlgorithmType mHashAlgorithmType;
        BranchInfo mLocalBranchInfo;
        SyncSettings mSettings;
        ForeignChangesetProvider mForeignRevisionResolver;
        SyncNotifier mNotifier;
        ICmdNotifier mCmdNotifier;
        /// <summary>
        /// Created with the runner and shared with the synchronizers, pullers and pushers, which
        /// push phases and results into it.
        /// </summary>
        StatusContainer mStatusContainer = new StatusContainer();
        /// <summary>
        /// Guards mbHasFinished and the HasFailed read across the worker and polling threads.
        /// </summary>
        readonly object mLock = new object();
        readonly string mSyncFolder;

        /// <summary>
        /// Adapter giving the git branch mapper branch lookups and branch creation against the
        /// repository's server. Every call is scoped to the repository id captured at construction.
        /// </summary>
        class GitBranchReferenceMapperOperations : GitBranchReferenceMapper.IPlasticOperations
        {
            internal GitBranchReferenceMapperOperations(
                RepositoryInfo repInfo)
            {
                mBranchHandler = CmConnection.Get().
                    GetBranchHandler(repInfo.Server);

                mRepId = repInfo.Id;
            }

            BranchInfo GitBranchReferenceMapper.IPlasticOperations.GetBranch(
                string brName)
            {
                return mBranchHandler.GetBranchInfoByName(mRepId, brName);
            }

            BranchInfo GitBranchReferenceMapper.IPlasticOperations.GetMainBranch()
            {
                return mBranchHandler.GetMainBranch(mRepId);
            }

            /// <summary>
            /// The new branch hangs from parentBranchId and starts at csetId in this repository.
            /// </summary>
            BranchInfo GitBranchReferenceMapper.IPlasticOperations.CreateBranch(
                string brName, long parentBranchId, long csetId)
            {
                BranchInfo brInfoToCreate = new BranchInfo();
                brInfoToCreate.Name = brName;
                brInfoToCreate.RepId = mRepId;
                brInfoToCreate.ParentBranch = parentBranchId;
                brInfoToCreate.Changeset = csetId;

                return mBranchHandler.CreateBranch(brInfoToCreate);
            }

            List<BranchInfo> GitBranchReferenceMapper.IPlasticOperations.GetAllBranches()
            {
                return mBranchHandler.GetBranchList(mRepId).ToList();
            }

            readonly IBranchHandler mBranchHandler;
            readonly RepId mRepId;
        }

        /// <summary>
        /// Resolves a repository spec from an xlink into its RepositoryInfo, returned through the
        /// out parameter. It then hands back operations bound to that repository's server.
        /// </summary>
        class RepositoryTranslatorPlasticOperationsBuilder :
            RepositoryTranslator.IPlasticOperationsBuilder
        {
            public RepositoryTranslator.IPlasticOperationsForRepo Build(
                RepositorySpec repSpec, out RepositoryInfo repInfo)
            {
                repInfo = RepositorySpecResolverProvider.Get().
                    GetRepInfo(repSpec);

                return new RepositoryTranslatorPlasticOperationsForRepo(repInfo);
            }

            class RepositoryTranslatorPlasticOperationsForRepo :
                RepositoryTranslator.IPlasticOperationsForRepo
            {
                internal RepositoryTranslatorPlasticOperationsForRepo(
                    RepositoryInfo repInfo)
                {
                    mItemHandler = CmConnection.Get().GetItemHandler(repInfo.Server);
                    mRepInfo = repInfo;
                }

                /// <summary>
                /// Both lookups query the resolved repository, one by changeset id and one by GUID.
                /// </summary>
                ChangesetInfo RepositoryTranslator.IPlasticOperationsForRepo.GetChangesetFromCsetId(
                    long csetId)
                {
                    return mItemHandler.GetChangesetInfo(
                        mRepInfo.Id, csetId);
                }

                ChangesetInfo RepositoryTranslator.IPlasticOperationsForRepo.GetChangesetFromGuid(
                    Guid cseGuid)
                {
                    return mItemHandler.GetChangesetInfo(
                        mRepInfo.Id, cseGuid);
                }

                readonly IItemHandler mItemHandler;
                readonly RepositoryInfo mRepInfo;
            }
        }

        /// <summary>
        /// Shares the "sync" logger name with SyncTimer.
        /// </summary>
        static readonly ILog mLog = LogManager.GetLogger("sync");
    }
}
