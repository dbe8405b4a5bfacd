/*
 * Imports Perforce changelists into the repository in numbered batches, from the last synchronized
 * changelist up to the last depot changelist. Pull fetches each batch's changelist list from p4
 * and passes it to PullBatch. PullBatch skips changelists that are already mapped and sends each
 * remaining one to PullChangeset. PullChangeset detects the changelist's branch from its depot
 * paths and filters out skipped branches, skipped paths and files outside that branch. It then
 * either creates a missing branch or checks the changes in through CheckinChangeList: find the
 * parent, load its tree, pull and apply the data, upload blobs, check in and store the mappings.
 * The branch-id cache, SyncStorage's changelist/changeset mappings and a PulledBranches instance
 * are shared across the whole run, and branch heads recorded in PulledBranches are restored only
 * after every batch is done.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;

using static PlasticPipe.PlasticProtocol.Client.CapabilityNegotiation;
using static PlasticPipe.PlasticProtocol.Client.StartSsl;

using Codice.Client.BaseCommands.Import;
using static Codice.Client.BaseCommands.Import.Commit;
using Codice.Client.BaseCommands.Sync.Storage;
using Codice.Client.Commands.Tree;
using Codice.Client.Common;
using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Serialization;
using static Codice.CM.Common.Serialization.PlasticBinaryReader;
using Codice.CM.Common.Tree;
using Codice.CM.Interfaces;
using Codice.Foreign;
using Codice.Foreign.P4.Tasks.CommandLine;
using Codice.LogWrapper;
using Codice.Utils;

namespace Codice.Client.BaseCommands.Sync
{
    /// <summary>
    /// Stateless apart from the logger; all state for a run is created in Pull and passed down
    /// explicitly.
    /// </summary>
    internal static class P4ChangesetPuller
    {
        /// <summary>
        /// Entry point of the import. When bForceFirstChangelist is set, the range starts at
        /// lastSynchronizedChangelist itself rather than the next one, and only that first imported
        /// changelist reads its files through the custom first-changelist query with a parent
        /// changeset of 0. incomingChangelistsCount seeds the progress total, which is later
        /// lowered for numbers that have no changelist.
        /// </summary>
        internal static void Pull(
            RepositoryInfo repInfo,
            HashAlgorithmType hashAlgorithmType,
            int lastSynchronizedChangelist,
            int lastDepotChangelist,
            string p4DepotRootPath,
            string p4MainBranch,
            string p4BranchesFolder,
            string skipP4BranchesFile,
            string skipP4PathsFile,
            int batchSize,
            bool bIsCaseInsensitive,
            int p4Threads,
            P4Params p4Params,
            TraceInfo traceInfo,
            SyncStorage syncStorage,
            SyncTimer syncTimer,
            StatusContainer statusContainer,
            bool bForceFirstChangelist,
            int incomingChangelistsCount)
        {
            // The phase is pushed before any work so progress is visible; SetAsCompleted is only
            // reached if no exception escapes the loop.
            SyncPhase importingSyncPhase = new SyncPhase(
                PhaseIdentifier.Importing, incomingChangelistsCount);

            statusContainer.Push(importingSyncPhase);

            // Rebuilt on every run from the stored references, with the same case rule as the path
            // comparisons, so branch lookups by p4 path match how depot paths are compared
            // elsewhere.
            Dictionary<string, long> plasticBrIdByp4BranchPathCache =
                BuildPlasticBranchIdByP4BranchPathCache(
                    syncStorage, bIsCaseInsensitive);

            // An empty cache means no branch has ever been mapped, so the main p4 branch is bound
            // to the repository's main branch before any changelist needs a branch id.
            if (plasticBrIdByp4BranchPathCache.Count == 0)
            {
                AddMainBranchToMapping(
                    repInfo,
                    p4MainBranch,
                    plasticBrIdByp4BranchPathCache,
                    syncStorage);
            }

            // One path per line; a null or empty file name means nothing is skipped.
            var p4PathsToSkip = string.IsNullOrEmpty(skipP4PathsFile) ?
                new string[0] : File.ReadAllLines(skipP4PathsFile);

            // Uses the same comparer choice as the branch cache so a detected branch path is
            // matched against the skip list with identical case rules.
            HashSet<string> p4BranchesToSkip = new HashSet<string>(
                string.IsNullOrEmpty(skipP4BranchesFile) ?
                    new string[0] : File.ReadAllLines(skipP4BranchesFile),
                bIsCaseInsensitive ?
                    (IEqualityComparer<string>)StringComparer.InvariantCultureIgnoreCase :
                    (IEqualityComparer<string>)StringComparer.InvariantCulture);

            StringComparison pathComparison = bIsCaseInsensitive ?
                StringComparison.InvariantCultureIgnoreCase :
                StringComparison.InvariantCulture;

            IItemHandler itemHandler = CmConnection.Get().GetItemHandler(repInfo.Server);
            IRepositoryHandler repositoryHandler = CmConnection.Get().GetRepositoryHandler(repInfo.Server);
            IBranchHandler branchHandler = CmConnection.Get().GetBranchHandler(repInfo.Server);

            // The importer, tree loader and revision storage are created once and reused for every
            // changelist in every batch.
            var ciImporter = new CheckinImporter(repInfo, itemHandler, repositoryHandler);
            var plasticTreeLoader = new TreeLoader(new TreeLoaderOperations(repInfo));

            P4RevisionStorage revisionStorage = P4RevisionStorage.Build(syncStorage.GetStorageFolder());

            var commentBuilder = new ForeignPullChangesetCommentBuilder(
                "p4 clist:{0}@{1}@{2}", p4DepotRootPath, p4Params.P4Port, traceInfo);

            // Shared across all batches so a branch's original head is captured only before its
            // first successful check-in in this run.
            PulledBranches pulledBranches = new PulledBranches();

            // The data puller is disposed when the loop ends, including when an exception is
            // rethrown from a check-in.
            using (var dataPuller = P4ChangesetDataPuller.Build(
                p4DepotRootPath, p4Threads, p4Params))
            {
                bool bFirstBatch = true;

                // Example: lastSynchronizedChangelist 100 gives a first import number of 101, or
                // 100 when the first changelist is forced.
                int importChangelist = lastSynchronizedChangelist + (bForceFirstChangelist ? 0 : 1);

                while (importChangelist <= lastDepotChangelist)
                {
                    // Both ends are inclusive. Example: importChangelist 101, batchSize 50,
                    // lastDepotChangelist 500 gives a batch of 101..151, and the next batch starts
                    // at 152; near the end the upper bound is capped at 500.
                    int batchChangelist =
                        Math.Min(importChangelist + batchSize, lastDepotChangelist);

                    // Only changelist numbers that exist under the depot root come back, so the
                    // list can be shorter than the number range.
                    List<P4Changelist> changelists = P4CommandLine.GetChangeLists(
                        p4DepotRootPath, importChangelist, batchChangelist, p4Params);

                    // Note that we always entered the loop to allow to update the progress bar
                    if (bFirstBatch && changelists.Count > 0)
                    {
                        // Runs once per Pull, on the first batch that has changelists, and sets
                        // the repository date from the first returned changelist's UTC ticks.
                        Import.ResetRepositoryDate.Reset(
                            repInfo.Id,
                            changelists[0].Date.ToUniversalTime().Ticks,
                            itemHandler);

                        bFirstBatch = false;
                    }

                    // Counts numbers in the range that have no changelist. Example: range 101..151
                    // is 51 numbers; with 40 changelists returned, 11 are removed from the
                    // progress total so the phase can still reach its end.
                    int notImported = batchChangelist - importChangelist + 1 - changelists.Count;

                    if (notImported > 0)
                    {
                        importingSyncPhase.SetStatus(
                            importingSyncPhase.Current,
                            importingSyncPhase.Total - notImported);
                    }

                    PullBatch(
                        repInfo,
                        changelists,
                        hashAlgorithmType,
                        p4DepotRootPath,
                        p4MainBranch,
                        p4BranchesFolder,
                        p4BranchesToSkip,
                        p4PathsToSkip,
                        pathComparison,
                        plasticBrIdByp4BranchPathCache,
                        p4Params,
                        plasticTreeLoader,
                        ciImporter,
                        commentBuilder,
                        dataPuller,
                        itemHandler,
                        branchHandler,
                        revisionStorage,
                        syncStorage,
                        syncTimer,
                        importingSyncPhase,
                        statusContainer.PullReport,
                        pulledBranches,
                        bForceFirstChangelist);

                    // Forced mode applies to the first batch only; PullBatch also clears its own
                    // copy after the first changelist.
                    bForceFirstChangelist = false;

                    // Saving the batch end, not just the last processed changelist, makes the next
                    // run skip the trailing numbers that had no changelist or were ignored.
                    syncStorage.SaveP4MultibranchLastSynchronizedChangelistId(batchChangelist);

                    importChangelist = batchChangelist + 1;
                }
            }

            // Heads are restored only after all imports, because each check-in on a branch moves
            // its head and later changelists need the moved head as their parent chain.
            foreach (KeyValuePair<long, long> brHeadToRestore in pulledBranches.GetHeadsToRestoreByBranch())
                branchHandler.UpdateBranchHead(repInfo.Id, brHeadToRestore.Key, brHeadToRestore.Value);

            // Reached only when every batch finished without an exception escaping.
            importingSyncPhase.SetAsCompleted();
        }

        /// <summary>
        /// Binds the p4 main branch path to the repository's main branch both in the in-memory
        /// cache and in storage; -1 is stored as the changeset because no changelist has been
        /// imported onto it yet.
        /// </summary>
        static void AddMainBranchToMapping(
            RepositoryInfo repInfo,
            string p4MainBranch,
            Dictionary<string, long> plasticBrIdByp4BranchPathCache,
            SyncStorage syncStorage)
        {
            BranchInfo mainBranchInfo = PlasticOperations.GetMainBranch(repInfo);

            plasticBrIdByp4BranchPathCache[p4MainBranch] = mainBranchInfo.Id;
            syncStorage.SaveBranchMapping(mainBranchInfo.Id, p4MainBranch, -1L);
        }

        /// <summary>
        /// Processes one batch in order. A changelist that already has a changeset mapping is
        /// logged and skipped without advancing progress or saving its id; every other changelist,
        /// whether imported or skipped inside PullChangeset, advances progress and is saved as the
        /// last synchronized one.
        /// </summary>
        static void PullBatch(
            RepositoryInfo repInfo,
            List<P4Changelist> changelists,
            HashAlgorithmType hashAlgorithmType,
            string p4DepotRootPath,
            string p4MainBranch,
            string p4BranchesFolder,
            HashSet<string> p4BranchesToSkip,
            string[] p4PathsToSkip,
            StringComparison pathComparison,
            Dictionary<string, long> plasticBrIdByp4BranchPathCache,
            P4Params p4Params,
            TreeLoader plasticTreeLoader,
            CheckinImporter ciImporter,
            ForeignPullChangesetCommentBuilder commentBuilder,
            P4ChangesetDataPuller dataPuller,
            IItemHandler itemHandler,
            IBranchHandler branchHandler,
            P4RevisionStorage revisionStorage,
            SyncStorage syncStorage,
            SyncTimer syncTimer,
            SyncPhase importingSyncPhase,
            SyncReport report,
            PulledBranches pulledBranches,
            bool bForceFirstChangelist)
        {
            foreach (P4Changelist changelist in changelists)
            {
                // Start time for the per-changelist pull timer, measured in milliseconds since
                // system start.
                int iStartingToPullChangesetTicks = Environment.TickCount;

                // A mapping other than -1 means this changelist already corresponds to a
                // changeset, so importing it again would duplicate it.
                if (syncStorage.GetChangesetMapping(changelist.Id.ToString()) != -1L)
                {
                    mLog.InfoFormat("Changelist {0} ignored, it came from a push from Unity VCS.", changelist.Id);
                    continue;
                }

                // Returns nothing: skips are reported to the sync report inside, and only
                // connection-level check-in errors propagate as exceptions.
                PullChangeset(
                    repInfo,
                    changelist,
                    hashAlgorithmType,
                    p4DepotRootPath,
                    p4MainBranch,
                    p4BranchesFolder,
                    p4BranchesToSkip,
                    p4PathsToSkip,
                    pathComparison,
                    plasticBrIdByp4BranchPathCache,
                    p4Params,
                    plasticTreeLoader,
                    ciImporter,
                    commentBuilder,
                    dataPuller,
                    itemHandler,
                    branchHandler,
                    revisionStorage,
                    syncStorage,
                    syncTimer,
                    report,
                    bForceFirstChangelist,
                    pulledBranches);

                // Only the first changelist handed to this batch can be the forced one.
                bForceFirstChangelist = false;

                syncTimer.UpdateTimer(SyncTimer.SyncTimerTypes.PullCommits, iStartingToPullChangesetTicks);

                LogPullCommitTimers.Log(changelist.Id.ToString());

                importingSyncPhase.SetCurrentStatus(
                    importingSyncPhase.Current + 1);

                // Saved after every changelist so an interrupted run resumes after the last one
                // processed; an exception from PullChangeset leaves the previous id in place.
                syncStorage.SaveP4MultibranchLastSynchronizedChangelistId(changelist.Id);
            }
        }

        /// <summary>
        /// Runs a chain of checks, each of which reports a skip and returns: no files, no
        /// configured branch, branch in the skip list, files from another configured branch,
        /// nothing left after path skipping, or an unmapped branch whose changes are not all branch
        /// actions. A changelist for an unmapped branch only creates that branch; otherwise the
        /// changes are checked in and the branch's head may be queued for restoring.
        /// </summary>
        static void PullChangeset(
            RepositoryInfo repInfo,
            P4Changelist changelist,
            HashAlgorithmType hashAlgorithmType,
            string p4DepotRootPath,
            string p4MainBranch,
            string p4BranchesFolder,
            HashSet<string> p4BranchesToSkip,
            string[] p4PathsToSkip,
            StringComparison pathComparison,
            Dictionary<string, long> plasticBrIdByp4BranchPathCache,
            P4Params p4Params,
            TreeLoader plasticTreeLoader,
            CheckinImporter ciImporter,
            ForeignPullChangesetCommentBuilder commentBuilder,
            P4ChangesetDataPuller dataPuller,
            IItemHandler itemHandler,
            IBranchHandler branchHandler,
            P4RevisionStorage revisionStorage,
            SyncStorage syncStorage,
            SyncTimer syncTimer,
            SyncReport report,
            bool bForceFirstChangelist,
            PulledBranches pulledBranches)
        {
            // The forced first changelist is queried relative to the main branch; all others are
            // queried under the depot root.
            List<P4FileMetaData> p4Files = bForceFirstChangelist ?
                P4CommandLine.GetChangelistFileMetaDataForCustomFirst(p4MainBranch, changelist.Id, p4Params) :
                P4CommandLine.GetChangelistFileMetaData(p4DepotRootPath, changelist.Id, p4Params);

            if (p4Files.Count == 0)
            {
                ReportSkippedChangeset(
                    changelist.Id,
                    "The changelist doesn't have changes.",
                    report);

                return;
            }

            // Detect the branch to which these changes should be applied
            string p4BranchPath;
            // The branch is taken from the first file whose depot path resolves to the main branch
            // or a folder under the branches folder.
            if (!TryGetP4BranchPath(
                    p4Files,
                    p4MainBranch,
                    p4BranchesFolder,
                    pathComparison,
                    out p4BranchPath))
            {
                string reason = string.Format(
                    "No changes found inside the configured folders (--mainbranch={0}, --branchesfolder={1}).",
                    p4MainBranch, p4BranchesFolder);

                ReportSkippedChangeset(
                    changelist.Id, reason, report);

                return;
            }

            // Matched with the case rule chosen in Pull.
            if (p4BranchesToSkip.Contains(p4BranchPath))
            {
                string reason = string.Format(
                    "Branch '{0}' must be skipped.",
                    p4BranchPath);

                ReportSkippedChangeset(
                    changelist.Id, reason, report);

                return;
            }

            // Filter the p4 changes to only include the ones contained in the p4 detected branch
            // Initially, this feature was conceived as only detecting the branch, but since we
            // have learn that people use `add -d -t binary` from different branches we may
            // receive changelists with changes that actually come from other branches.

            if (!TryFilterP4FilesOutsideBranch(
                    changelist.Id,
                    p4Files,
                    p4BranchPath,
                    p4BranchesFolder,
                    p4MainBranch,
                    pathComparison,
                    report,
                    out p4Files))
            {
                // Reached when some file lies under the branches folder or the main branch but not
                // under the detected branch, meaning the changelist touches two configured
                // branches.
                string reason = string.Format(
                    "The changelist contains changes from branches different than '{0}'",
                    p4BranchPath);

                ReportSkippedChangeset(
                    changelist.Id, reason, report);

                return;
            }

            // Skip specific paths from this P4 branch.
            p4Files = SkipP4Paths.Skip(
                changelist.Id,
                p4BranchPath,
                p4Files,
                p4PathsToSkip,
                pathComparison,
                report);

            // Path skipping can remove every file, which is reported separately from a changelist
            // that had no files at all.
            if (p4Files.Count == 0)
            {
                ReportSkippedChangeset(
                    changelist.Id,
                    "The changelist doesn't have changes to pull.",
                    report);

                return;
            }

            long brId;

            // A branch missing from the cache has never been imported, so this changelist must be
            // the p4 branch creation itself.
            if (!plasticBrIdByp4BranchPathCache.TryGetValue(p4BranchPath, out brId))
            {
                // Example: a changelist with one "branch" file and one "edit" file is skipped,
                // because branch creation is only accepted when every file's head action is
                // Branch.
                if (!IsP4BranchCreation(p4Files))
                {
                    string reason = string.Format(
                        "The creation of the branch'{0}' is skippedsince the changelist contains changes that aren't \"branch\" type.",
                        p4BranchPath);

                    ReportSkippedChangeset(
                        changelist.Id,
                        reason,
                        report);

                    return;
                }

                // On success the creation changelist is mapped to the branch base changeset and no
                // check-in happens for it.
                if (TryCreateBranch(
                        repInfo,
                        changelist.Id,
                        p4BranchPath,
                        p4Files,
                        p4BranchesFolder,
                        plasticBrIdByp4BranchPathCache,
                        pathComparison,
                        p4Params,
                        plasticTreeLoader,
                        revisionStorage,
                        syncStorage,
                        syncTimer,
                        report,
                        out brId))
                {
                    // Marks the new branch as processed so its head, which is the base changeset,
                    // is never queued for restoring.
                    pulledBranches.RegisterAlreadyProcessedBranch(brId);
                }

                // Returns whether or not the branch was created; a failed creation was already
                // reported inside TryCreateBranch.
                return;
            }

            // if a branch has already been processed by this function
            // we should NOT restore its head
            long headToRestore = pulledBranches.IsBranchAlreadyProcessed(brId) ?
                -1L :
                branchHandler.GetBranchInfo(repInfo.Id, brId).Changeset;

            // Returns false after reporting the skip, and throws only for connection-level
            // check-in errors.
            bool bIsSuccessfullyCheckedIn = CheckinChangeList(
                repInfo,
                changelist,
                hashAlgorithmType,
                p4BranchPath,
                p4Files,
                brId,
                p4MainBranch,
                p4BranchesFolder,
                pathComparison,
                p4Params,
                plasticTreeLoader,
                ciImporter,
                commentBuilder,
                dataPuller,
                itemHandler,
                revisionStorage,
                syncStorage,
                syncTimer,
                report,
                bForceFirstChangelist);

            // A failed check-in leaves the branch unregistered, so a later changelist on it
            // captures the head again.
            if (!bIsSuccessfullyCheckedIn) return;

            // Registered only after a successful check-in, so the head captured above is the one
            // the branch had before this run touched it.
            pulledBranches.RegisterAlreadyProcessedBranch(brId);

            // Covers the -1 marker for branches already processed in this run, as well as heads of
            // zero or below.
            if (headToRestore <= 0) return;

            string existingMap;
            // A head that is mapped to a changelist came from an earlier import, so it is not
            // queued for restoring.
            bool bExistingMapFound = syncStorage.TryGetChangesetMapping(headToRestore, out existingMap);

            if (bExistingMapFound)
                return; // head was already mapped to a changelist Id, restoring it will be done during another PULL

            // Restore branch to the original head
            pulledBranches.RegisterBranchHeadToRestore(brId, headToRestore);
        }

        /// <summary>
        /// Walks the list backwards so that RemoveAt(i) on the lazily made copy hits the same
        /// element: removals only ever happen at indices at or above i. Returns false as soon as a
        /// file sits under a configured branch area but outside p4BranchPath. Files outside every
        /// configured area are reported and dropped one by one. Example: with branch
        /// //depot/branches/a, a file under //depot/branches/b fails the whole changelist, while
        /// //depot/tools/x is only dropped. If nothing is dropped, the original list instance is
        /// returned.
        /// </summary>
        static bool TryFilterP4FilesOutsideBranch(
            int changelistId,
            List<P4FileMetaData> p4Files,
            string p4BranchPath,
            string p4MainBranch,
            string p4BranchesFolder,
            StringComparison pathComparison,
            SyncReport report,
            out List<P4FileMetaData> result)
        {
            List<P4FileMetaData> filteredList = null;

            for (int i = p4Files.Count - 1; i >= 0; i--)
            {
                P4FileMetaData p4File = p4Files[i];

                if (IsP4DepotPathUnderFolder.IsUnder(
                        p4File.DepotPath, p4BranchPath, pathComparison))
                    continue;

                if (IsP4DepotPathUnderFolder.IsUnder(
                        p4File.DepotPath, p4BranchesFolder, pathComparison) ||
                    IsP4DepotPathUnderFolder.IsUnder(
                        p4File.DepotPath, p4MainBranch, pathComparison))
                {
                    result = null;
                    return false;
                }

                // We don't want a changelist to be skipped entirely just because
                // 1 of all the paths is outside the allowed branches, so we skip
                // just that single path.
                BuildP4CommitChanges.ReportSkippedChange(changelistId, p4File,
                    "The change is not under the branch " + p4BranchPath, report);

                if (filteredList == null)
                    filteredList = new List<P4FileMetaData>(p4Files);

                filteredList.RemoveAt(i);
            }

            // When no file was dropped, the caller gets back the same list it passed in.
            result = filteredList != null ? filteredList : p4Files;

            return true;
        }

        /// <summary>
        /// Imports one changelist onto brId and returns true only after the check-in and all its
        /// mappings are stored. Build, apply and non-connection check-in failures are reported as
        /// skips and return false; upload failures and connection-level check-in failures
        /// propagate.
        /// </summary>
        static bool CheckinChangeList(
            RepositoryInfo repInfo,
            P4Changelist changelist,
            HashAlgorithmType hashAlgorithmType,
            string p4BranchPath,
            List<P4FileMetaData> p4Files,
            long brId,
            string p4MainBranch,
            string p4BranchesFolder,
            StringComparison pathComparison,
            P4Params p4Params,
            TreeLoader plasticTreeLoader,
            CheckinImporter ciImporter,
            ForeignPullChangesetCommentBuilder commentBuilder,
            P4ChangesetDataPuller dataPuller,
            IItemHandler itemHandler,
            P4RevisionStorage revisionStorage,
            SyncStorage syncStorage,
            SyncTimer syncTimer,
            SyncReport report,
            bool bForceFirstChangelist)
        {
            int parentChangelistId = -1;
            // The forced first changelist is built on changeset 0 and leaves parentChangelistId at
            // -1, so no parent p4 data is used for it.
            long parentChangesetId = bForceFirstChangelist ? 0 :
            GetParentChangesetId(
                changelist,
                p4BranchPath,
                p4MainBranch,
                pathComparison,
                p4Params,
                syncStorage,
                out parentChangelistId);

            // GetParentChangesetId returns -1 only for a branch other than main whose parent chain
            // has no imported changelist.
            if (parentChangesetId == -1L)
            {
                string reason = string.Format(
                    "Cannot find a parent changeset to applythe changelist changes (branch {0}).",
                    p4BranchPath);

                ReportSkippedChangeset(changelist.Id, reason, report);

                return false;
            }

            // This tree is edited by ApplyChanges, refreshed with the check-in result and then
            // used to map p4 revisions to the new nodes.
            ServerTree serverTree = new ServerTree(plasticTreeLoader.LoadTree(parentChangesetId));

            // Load P4 data for all the blobs to pull
            dataPuller.PullData(changelist.Id, parentChangelistId, p4BranchPath);

            List<Change> changes;

            try
            {
                // Any failure while turning the p4 file data into changes skips the changelist
                // instead of stopping the run.
                changes = BuildP4CommitChanges.FromP4Files(
                    changelist.Id,
                    p4BranchPath,
                    p4Files,
                    p4Params,
                    revisionStorage,
                    dataPuller,
                    pathComparison,
                    report);
            }
            catch (Exception e)
            {
                string message = string.Format(
                    "The p4 changes cannot be processed (branch {0}).",
                    p4BranchPath);

                ReportSkippedChangesetByException(changelist.Id, message, e, report);

                return false;
            }

            // Collects the edits made to serverTree; both the upload step and the check-in read
            // their results from it.
            ImportTreeOperations treeOperations = new ImportTreeOperations();

            try
            {
                ApplyChanges(
                    repInfo,
                    changelist.Id,
                    changes,
                    serverTree,
                    p4MainBranch,
                    p4BranchesFolder,
                    pathComparison,
                    treeOperations,
                    plasticTreeLoader,
                    p4Params,
                    syncStorage,
                    syncTimer);
            }
            catch (Exception e)
            {
                string message = string.Format(
                    "The p4 changes cannot be applied from" +
                    "the plastic changeset {0} (branch {1}).",
                    parentChangesetId, p4BranchPath);

                ReportSkippedChangesetByException(changelist.Id, message, e, report);

                return false;
            }

            // Runs outside a try block, so an upload exception ends the whole Pull.
            UploadData(
                repInfo,
                p4BranchPath,
                changes,
                hashAlgorithmType,
                dataPuller,
                itemHandler,
                treeOperations,
                syncTimer);

            // The pulled content for this branch is cleared once it has been uploaded, before the
            // check-in.
            dataPuller.DeleteBranchContent(p4BranchPath);

            CheckInResult ciResult;

            try
            {
                ciResult = Checkin(
                    changelist,
                    treeOperations.GetInternalChangesTree(),
                    parentChangesetId,
                    brId,
                    ciImporter,
                    commentBuilder,
                    syncTimer);
            }
            catch (Exception e)
            {
                // Network, SSL, negotiation and end-of-stream failures are rethrown so the run
                // stops instead of skipping changelists while the server is unreachable.
                if (HasToThrowCheckinException(e))
                    throw;

                string message = string.Format(
                    "The p4 changes cannot be checked-in (parent changeset {0} (branch {1})).",
                    parentChangesetId, p4BranchPath);

                ReportSkippedChangesetByException(changelist.Id, message, e, report);

                return false;
            }

            // Records the new changeset as the branch's latest mapped changeset.
            syncStorage.SaveBranchMapping(brId, p4BranchPath, ciResult.CreatedChangesetId);

            // Must run before MapP4PulledRevisions so the tree nodes carry the ids produced by the
            // check-in.
            UpdateTree(serverTree, ciResult.Tree, plasticTreeLoader, syncTimer);

            MapP4PulledRevisions.Map(
                p4BranchPath, p4Files, serverTree.Root, revisionStorage, pathComparison);

            // Done last: this mapping is what GetParentChangesetId follows for later changelists
            // and what PullBatch uses to recognize a changelist as already imported.
            MapChangeset(changelist.Id, ciResult.CreatedChangesetId, syncStorage, syncTimer);

            return true;
        }

        /// <summary>
        /// Uploads the blobs that the data puller fetched for the branch's changes and records the
        /// elapsed time; an empty change list does nothing and is not timed.
        /// </summary>
        static void UploadData(
            RepositoryInfo repInfo,
            string p4BranchPath,
            List<Change> changes,
            HashAlgorithmType hashAlgorithmType,
            P4ChangesetDataPuller dataPuller,
            IItemHandler itemHandler,
            ImportTreeOperations treeOperations,
            SyncTimer syncTimer)
        {
            if (changes.Count == 0)
                return;

            int iStartingTicks = Environment.TickCount;

            var blobsToUpload = dataPuller.GetPulledBlobs(
                p4BranchPath, changes);

            ForeignDataUploader.Upload(
                repInfo,
                itemHandler,
                blobsToUpload,
                hashAlgorithmType,
                treeOperations);

            syncTimer.UpdateTimer(SyncTimer.SyncTimerTypes.UploadData, iStartingTicks);
        }

        /// <summary>
        /// Applies the changes to serverTree through a P4ChangeApplier and records the elapsed time
        /// under ApplyChanges.
        /// </summary>
        static void ApplyChanges(
            RepositoryInfo repInfo,
            int changelistId,
            List<Change> changes,
            ServerTree serverTree,
            string p4MainBranch,
            string p4BranchesFolder,
            StringComparison pathComparison,
            ImportTreeOperations treeOperations,
            TreeLoader plasticTreeLoader,
            P4Params p4Params,
            SyncStorage syncStorage,
            SyncTimer syncTimer)
        {
            int iStartingTicks = Environment.TickCount;

            // Revisions referenced by copy changes are fetched in one call beforehand so the
            // applier can reuse them by id.
            var changeApplier = new P4ChangeApplier(
                treeOperations,
                serverTree,
                plasticTreeLoader,
                PreloadRevisionsToReuseIndexedByRevId(repInfo, changes),
                p4MainBranch,
                p4BranchesFolder,
                pathComparison,
                p4Params,
                syncStorage);
            changeApplier.ApplyChanges(changes, changelistId.ToString());

            syncTimer.UpdateTimer(SyncTimer.SyncTimerTypes.ApplyChanges, iStartingTicks);
        }

        /// <summary>
        /// Merges the tree returned by the check-in into the parent tree in place and times the
        /// merge.
        /// </summary>
        static void UpdateTree(
            ServerTree parentTree,
            TreeNode ciResultTree,
            TreeLoader plasticTreeLoader,
            SyncTimer syncTimer)
        {
            int iStartingTicks = Environment.TickCount;
            ImportUpdateTree.Update(parentTree, ciResultTree, plasticTreeLoader);
            syncTimer.UpdateTimer(SyncTimer.SyncTimerTypes.UpdateTree, iStartingTicks);
        }

        /// <summary>
        /// Walks up the changelist's parent chain on the branch until it finds a changelist with a
        /// stored changeset mapping. Example: parent 120 is unmapped and its parent 110 maps to
        /// changeset 57, so the method returns 57 and parentChangelistId is 110. When the chain
        /// ends at zero or below, the main branch falls back to changeset 0 and every other branch
        /// returns -1.
        /// </summary>
        static long GetParentChangesetId(
            P4Changelist changelist,
            string p4BranchPath,
            string p4MainBranch,
            StringComparison pathComparison,
            P4Params p4Params,
            SyncStorage syncStorage,
            out int parentChangelistId)
        {
            parentChangelistId = P4CommandLine.GetParentChangelistIdOnBranch(
                p4BranchPath, changelist.Id, p4Params);

            while (parentChangelistId > 0)
            {
                // Get the plastic changeset id for the parent changelist
                long plasticChangesetId = syncStorage.GetChangesetMapping(
                    parentChangelistId.ToString());

                // Changeset mappings of -1 mean the changelist was never imported; 0 and above are
                // usable parents.
                if (plasticChangesetId >= 0)
                    return plasticChangesetId;

                // Unmapped parents are normal when a changelist was skipped or lies outside the
                // imported folders.
                mLog.DebugFormat("Changelist {0} - Parent changelist {1} was not pulled looking for a pulled one.",
                    changelist.Id, parentChangelistId);

                // Keep looking since the folder is partial
                parentChangelistId = P4CommandLine.GetParentChangelistIdOnBranch(
                    p4BranchPath, parentChangelistId, p4Params);
            }

            // Reached with parentChangelistId at zero or below.
            return p4BranchPath.Equals(p4MainBranch, pathComparison) ?
                0 : -1;
        }

        /// <summary>
        /// Fills the check-in data fields of the change tree, then checks it in on brId with the
        /// changelist's comment, owner and UTC date, the given parent and no merge links; the
        /// changelist id is passed as a string.
        /// </summary>
        static CheckInResult Checkin(
            P4Changelist changelist,
            TreeChangedNode chgTree,
            long parentCsetId,
            long brId,
            CheckinImporter ciImporter,
            ForeignPullChangesetCommentBuilder commentBuilder,
            SyncTimer syncTimer)
        {
            int iStartingTicks = Environment.TickCount;

            // Must run before PerformCheckin, which receives the same tree.
            ImportFillCheckinDataFields.Fill(chgTree);

            var checkinSource = new CheckinSource() {
                comment = commentBuilder.GetComment(changelist.Id, changelist.Description),
                parentCset = parentCsetId,
                utcTimeTicks = (ulong)changelist.Date.ToUniversalTime().Ticks,
                pendingMergeLinks =
                    new SerializedPendingMergeLinks(
                        new PendingMergeLink[0]) };

            CheckInResult result = ciImporter.PerformCheckin(
                checkinSource,
                chgTree,
                changelist.Id.ToString(),
                brId,
                changelist.Owner);

            syncTimer.UpdateTimer(SyncTimer.SyncTimerTypes.CheckInChanges, iStartingTicks);
            return result;
        }

        /// <summary>
        /// Creates the repository branch for a p4 branch first seen in this changelist. It looks up
        /// the changelist the p4 branch was created from and requires that changelist to be mapped
        /// already. The new branch starts at the mapped base changeset, and the creating changelist
        /// is mapped to that base changeset, so the next changelist on the branch finds it as its
        /// parent. Returns false with brId -1 when the base is unknown or was never imported.
        /// </summary>
        static bool TryCreateBranch(
            RepositoryInfo repInfo,
            int changelistId,
            string p4BranchPath,
            List<P4FileMetaData> p4Files,
            string p4BranchesFolder,
            Dictionary<string, long> plasticBrIdByp4BranchPathCache,
            StringComparison pathComparison,
            P4Params p4Params,
            TreeLoader plasticTreeLoader,
            P4RevisionStorage revisionStorage,
            SyncStorage syncStorage,
            SyncTimer syncTimer,
            SyncReport report,
            out long brId)
        {
            // -1 means p4 could not report the base changelist for this branch.
            int p4BranchBaseChangelistId = P4CommandLine.GetBranchCreationBaseChangelistId(
                p4BranchPath, changelistId, p4Params);

            if (p4BranchBaseChangelistId == -1)
            {
                string reason = string.Format(
                    "The branch {0} cannot be created because the branch base cannot be retrieved from p4.",
                    p4BranchPath);

                ReportSkippedChangeset(
                    changelistId, reason, report);

                brId = -1L;
                return false;
            }

            long plasticBaseCsetId = syncStorage.GetChangesetMapping(
                p4BranchBaseChangelistId.ToString());

            if (plasticBaseCsetId == -1L)
            {
                string reason = string.Format(
                    "The branch {0} cannot be created because the branch base (changelist:{1}) was not previously pulled.",
                    p4BranchPath, p4BranchBaseChangelistId);

                ReportSkippedChangeset(
                    changelistId, reason, report);

                brId = -1L;
                return false;
            }

            // Create the missing branch
            brId = CreatePlasticBranch(
                repInfo,
                p4BranchPath,
                p4BranchesFolder,
                plasticBaseCsetId);

            // Both the in-memory cache and storage are updated, so later changelists in this run
            // and in later runs see the branch.
            plasticBrIdByp4BranchPathCache[p4BranchPath] = brId;
            syncStorage.SaveBranchMapping(brId, p4BranchPath, plasticBaseCsetId);

            // The creation changelist's revisions are mapped against the base changeset's tree,
            // since nothing new is checked in for it.
            MapP4PulledRevisions.Map(
                p4BranchPath,
                p4Files,
                plasticTreeLoader.LoadTree(plasticBaseCsetId),
                revisionStorage,
                pathComparison);

            MapChangeset(changelistId, plasticBaseCsetId, syncStorage, syncTimer);

            return true;
        }

        /// <summary>
        /// Derives the branch name from the p4 path relative to the branches folder and creates the
        /// branch on the base changeset, returning its id.
        /// </summary>
        static long CreatePlasticBranch(
            RepositoryInfo repInfo,
            string p4BranchPath,
            string p4BranchesFolder,
            long plasticBaseCsetId)
        {
            string plasticBranchName = TranslateP4BranchPath.ToPlasticBranchName(
                p4BranchPath, p4BranchesFolder);

            // The p4 branch creation is empty and we'll receive all the associated data inside
            // the following changelist because the merge type is "branch".
            // Therefore we don't have to create the changeset here.
            return PlasticOperations.CreateBranch(
                repInfo, plasticBranchName, -1L, plasticBaseCsetId).Id;
        }

        /// <summary>
        /// Stores the changeset-to-changelist mapping and times it; both normal check-ins and
        /// branch creations go through here.
        /// </summary>
        static void MapChangeset(
            int changelistId,
            long changesetId,
            SyncStorage syncStorage,
            SyncTimer syncTimer)
        {
            int iStartingTicks = Environment.TickCount;
            syncStorage.SaveChangesetMapping(changesetId, changelistId);
            syncTimer.UpdateTimer(SyncTimer.SyncTimerTypes.MapChangeset, iStartingTicks);
        }

        /// <summary>
        /// Tries each file in list order and returns the branch of the first one whose depot path
        /// resolves; null and false when none does.
        /// </summary>
        static bool TryGetP4BranchPath(
            List<P4FileMetaData> files,
            string p4MainBranch,
            string p4BranchesFolder,
            StringComparison pathComparison,
            out string p4BranchPath)
        {
            foreach (P4FileMetaData p4File in files)
            {
                if (GetP4BranchPath.TryFromDepotPath(
                        p4File.DepotPath,
                        p4MainBranch,
                        p4BranchesFolder,
                        pathComparison,
                        out p4BranchPath))
                {
                    return true;
                }
            }

            p4BranchPath = null;
            return false;
        }

        /// <summary>
        /// True when every file's head action is Branch; callers only pass non-empty lists, since
        /// empty ones were skipped earlier.
        /// </summary>
        static bool IsP4BranchCreation(
            List<P4FileMetaData> files)
        {
            foreach (P4FileMetaData p4File in files)
            {
                if (p4File.HeadAction != P4FileAction.Branch)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Returns an empty dictionary when there are no copy changes or the lookup yields nothing;
        /// null entries are dropped and a repeated id keeps the last revision.
        /// </summary>
        static Dictionary<long, RevisionInfo> PreloadRevisionsToReuseIndexedByRevId(
            RepositoryInfo repInfo,
            List<Change> changes)
        {
            // Can't use v2 because some of the changes were already processed, thus they won't
            // be included inside the v2.GetMappedRevisions response

            List<long> revIdsToReuse = new List<long>();
            foreach (Change change in changes)
            {
                P4Commit.Copied copiedChange = change as P4Commit.Copied;

                if (copiedChange == null)
                    continue;

                revIdsToReuse.Add(copiedChange.RevId);
            }

            if (revIdsToReuse.Count == 0)
                return new Dictionary<long, RevisionInfo>(0);

            List<RevisionInfo> revisions = PlasticOperations.GetRevisionsForIds(repInfo, revIdsToReuse);

            if (revisions == null || revisions.Count == 0)
                return new Dictionary<long, RevisionInfo>(0);

            Dictionary<long, RevisionInfo> revisionsIndexedById =
                new Dictionary<long, RevisionInfo>(revisions.Count);

            foreach (RevisionInfo revision in revisions)
            {
                if (revision == null)
                    continue;

                revisionsIndexedById[revision.Id] = revision;
            }

            return revisionsIndexedById;
        }

        /// <summary>
        /// Builds the p4 branch path to branch id cache from every stored reference. In
        /// case-insensitive mode, references that differ only in case share one key, and the last
        /// one read wins.
        /// </summary>
        static Dictionary<string, long> BuildPlasticBranchIdByP4BranchPathCache(
            SyncStorage syncStorage, bool bIsCaseInsensitive)
        {
            ReferenceStorage referenceStorage = syncStorage.GetReferenceStorage();

            List<long> existingPlasticIds = referenceStorage.GetAllReferencePlasticIds();

            Dictionary<string, long> brIdByp4BranchPathCache =
                new Dictionary<string, long>(
                    existingPlasticIds.Count,
                    bIsCaseInsensitive ?
                        (IEqualityComparer<string>)StringComparer.InvariantCultureIgnoreCase :
                        (IEqualityComparer<string>)StringComparer.InvariantCulture);

            foreach (long existingPlasticId in existingPlasticIds)
            {
                TranslatedForeignReference existingReference =
                    referenceStorage.GetMapping(existingPlasticId);

                brIdByp4BranchPathCache[existingReference.Reference] = existingPlasticId;
            }

            return brIdByp4BranchPathCache;
        }

        /// <summary>
        /// Logs the message and exception text as an error and the stack trace at debug level, then
        /// adds the combined reason to the sync report.
        /// </summary>
        static void ReportSkippedChangesetByException(
            int changelist, string message, Exception e, SyncReport report)
        {
            string reason = string.Format("{0} Error: {1}", message, e.Message);

            mLog.ErrorFormat("Skipped changelist {0} - {1}", changelist, reason);
            mLog.DebugFormat("StackTrace:{0}{1}", Environment.NewLine, e.StackTrace);

            report.AddSkippedChangeset(changelist, reason);
        }

        /// <summary>
        /// Expected skips are logged at debug level only, but still reach the sync report.
        /// </summary>
        static void ReportSkippedChangeset(int changelist, string reason, SyncReport report)
        {
            mLog.DebugFormat("Skipped changelist {0} - {1}", changelist, reason);
            report.AddSkippedChangeset(changelist, reason);
        }

        /// <summary>
        /// These exception types reflect a lost or failed server connection rather than a problem
        /// with the changelist itself.
        /// </summary>
        static bool HasToThrowCheckinException(Exception e)
        {
            return
                e is IOException ||
                e is SocketException ||
                e is CannotNegotiateException ||
                e is StartSslException ||
                e is EofException;
        }

        /// <summary>
        /// Run-wide bookkeeping of which branches got a check-in or were created, and which
        /// original heads must be put back at the end of Pull.
        /// </summary>
        class PulledBranches
        {
            internal void RegisterAlreadyProcessedBranch(long brId)
            {
                mAlreadyProcessedBranches.Add(brId);
            }

            internal bool IsBranchAlreadyProcessed(long brId)
            {
                return mAlreadyProcessedBranches.Contains(brId);
            }

            internal void RegisterBranchHeadToRestore(long brId, long headToRestore)
            {
                // A second registration for the same branch overwrites the first.
                mHeadsToRestoreByBranch[brId] = headToRestore;
            }

            /// <summary>
            /// Returns the live dictionary, not a copy.
            /// </summary>
            internal Dictionary<long, long> GetHeadsToRestoreByBranch()
            {
                return mHeadsToRestoreByBranch;
            }

            /// <summary>
            /// Branch ids whose head has already been captured or that were created in this run.
            /// </summary>
            HashSet<long> mAlreadyProcessedBranches = new HashSet<long>();
            /// <summary>
            /// Branch id to the head changeset it had before this run's first check-in on it.
            /// </summary>
            Dictionary<long, long> mHeadsToRestoreByBranch = new Dictionary<long, long>();
        }

        /// <summary>
        /// Shared "sync" logger used for skip reports and parent lookups.
        /// </summary>
        static readonly ILog mLog = LogManager.GetLogger("sync");
    }
}
