/*
 * Pushes a list of Plastic changesets to Perforce, one entry at a time, through a single temporary
 * p4 client workspace. Push builds the shared state (a changeset cache, revision storage, the
 * client folder and the thread count). For each entry it then either creates the branch in p4 or
 * diffs the changeset against its push parent, applies those diffs to the workspace and submits
 * them. Branch and changeset mappings saved in SyncStorage are read back by later entries to find
 * their target branch and base changelist, so earlier entries must be pushed first. Failures in
 * branch creation, diff application and submission become skipped items in the SyncReport, and a
 * finally block removes the workspace.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;

using Codice.CM.Common;
using Codice.Client.BaseCommands.Download;
using Codice.LogWrapper;
using Codice.Client.BaseCommands.Sync.Storage;
using Codice.CM.Common.Merge;
using Codice.Client.Common;
using Codice.Client.Common.EventTracking;
using Codice.Client.Common.FsNodeReaders;
using Codice.Foreign;
using Codice.Foreign.P4;
using Codice.Foreign.P4.Tasks.CommandLine;
using Codice.Utils;
using Codice.CM.Interfaces;

namespace Codice.Client.BaseCommands.Sync
{
    /// <summary>
    /// Holds no state except the logger; all working state is passed between methods as parameters.
    /// </summary>
    internal static class P4ChangesetPusher
    {
        /// <summary>
        /// An entry whose branch has no mapping in syncStorage is skipped, so that mapping must
        /// come from an earlier sync or from an IsNewBranch entry earlier in the same list.
        /// </summary>
        internal static void Push(
            RepositoryInfo repInfo,
            List<ChangelistToPush> changelistsToPush,
            string p4MainBranch,
            string p4BranchesFolder,
            bool bIncludeTraceInfoInComment,
            bool bBypassMetadataToCommentP4Client,
            string commentSeparator,
            bool bIsCaseInsensitive,
            int p4Threads,
            P4Params p4Params,
            SyncStorage syncStorage,
            SyncTimer syncTimer,
            StatusContainer statusContainer)
        {
            // The phase total is the number of entries; the loop reports 0, 1, 2… before each one,
            // so three entries report 0, 1 and 2 and then SetAsCompleted.
            SyncPhase syncPhaseExport =
                new SyncPhase(PhaseIdentifier.Exporting, changelistsToPush.Count);

            syncPhaseExport.SetCurrentStatus(1);
            statusContainer.Push(syncPhaseExport);

            // Shared with CreateBranch, which looks up base changesets here before asking the
            // server and adds what it fetches.
            Dictionary<long, ChangesetInfo> changesetByCsetIdCache =
                new Dictionary<long, ChangesetInfo>();

            IndexChangesetsByCsetId(changelistsToPush, changesetByCsetIdCache);

            BranchInfo mainBranch = PlasticOperations.GetMainBranch(repInfo);

            // One downloader is reused by every PushChangelist call in this run.
            FileDownloader fileDownloader = new FileDownloader(
                ClientConfig.Get().GetDownloadPoolSize(),
                false,
                true, null);

            IItemHandler itemHandler = CmConnection.Get().GetItemHandler(repInfo.Server);

            // A negative p4Threads means use the maximum P4CommandLine reports; zero or more is
            // used as given.
            int maxThreads = p4Threads >= 0 ?
                p4Threads :
                P4CommandLine.GetMaxParallelThreads(p4Params);

            P4RevisionStorage p4RevisionStorage =
                P4RevisionStorage.Build(syncStorage.GetStorageFolder());

            // Picks a client name starting with "p4push_" and a root folder under the p4 temp
            // folder; both are reused for every entry and removed in the finally block.
            GetFreeP4ClientFolder.Result freeP4ClientFolder = GetFreeP4ClientFolder.Get(
                "p4push_", P4Constants.TEMP_FOLDER);

            // Branch references are compared with this, so on a case-insensitive server two
            // references differing only in case count as the same branch and the client is not
            // rebuilt.
            StringComparison pathComparison = bIsCaseInsensitive ?
                StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

            SyncReport syncReport = statusContainer.PushReport;

            bool bIsStreamDepot = P4CommandLine.IsStreamDepot(p4MainBranch, p4Params);

            // A stream depot needs the mainline stream to exist before a client can be bound to it
            // below.
            if ((bIsStreamDepot) && (!P4CommandLine.ExistsStream(p4MainBranch, p4Params)))
                P4CommandLine.CreateMainlineStream(p4MainBranch, "main", p4Params);

            int nChangesCompleted = 0;
            // Tracks which branch reference the client currently maps; it starts at the main
            // branch because the client is first created for it.
            string lastUsedReference = p4MainBranch;

            // For non-stream depots the stream argument is empty, so the client is defined by the
            // branch path alone.
            P4CommandLine.CreateOrUpdateClient(
                freeP4ClientFolder.ClientName,
                freeP4ClientFolder.ClientRootPath,
                p4MainBranch,
                bIsStreamDepot ? p4MainBranch : string.Empty,
                p4Params);

            try
            {
                foreach (ChangelistToPush changelist in changelistsToPush)
                {
                    syncPhaseExport.SetCurrentStatus(nChangesCompleted++);

                    // A new-branch entry only creates the branch in p4 and records its mapping; no
                    // changeset content is submitted for it.
                    if (changelist.IsNewBranch)
                    {
                        CreateBranch(
                            repInfo,
                            changelist.Branch,
                            changelist.ParentForPush,
                            mainBranch,
                            p4MainBranch,
                            p4BranchesFolder,
                            freeP4ClientFolder.ClientName,
                            bIncludeTraceInfoInComment,
                            bBypassMetadataToCommentP4Client,
                            commentSeparator,
                            p4Params,
                            p4RevisionStorage,
                            syncStorage,
                            syncReport,
                            changesetByCsetIdCache,
                            itemHandler,
                            bIsStreamDepot);
                        continue;
                    }

                    // The cast to int in the report means changeset ids must fit in an int to be
                    // reported correctly.
                    if (!syncStorage.TryGetBranchMapping(changelist.Branch.Id, out TranslatedForeignReference branchMapping))
                    {
                        long csetId = changelist.Changeset.ChangesetId;
                        string reason = string.Format(
                            "The branch '{0}' of the changeset {1} doesn't exist on p4.",
                            changelist.Branch.BranchName, csetId);

                        syncReport.AddSkippedChangeset((int)csetId, reason);
                        mLog.ErrorFormat(reason);

                        continue;
                    }

                    // On a branch switch the local root is wiped before the client is re-pointed,
                    // so no files of the previous branch remain in the workspace for the next
                    // submit.
                    if (!branchMapping.Reference.Equals(lastUsedReference, pathComparison))
                    {
                        SafeDirectoryDeleteRecursive.Delete(freeP4ClientFolder.ClientRootPath);

                        P4CommandLine.CreateOrUpdateClient(
                            freeP4ClientFolder.ClientName,
                            freeP4ClientFolder.ClientRootPath,
                            branchMapping.Reference,
                            bIsStreamDepot ? branchMapping.Reference : string.Empty,
                            p4Params);

                        lastUsedReference = branchMapping.Reference;
                    }

                    PushChangelist(
                        repInfo,
                        changelist,
                        branchMapping.Reference,
                        freeP4ClientFolder.ClientName,
                        freeP4ClientFolder.ClientRootPath,
                        bIncludeTraceInfoInComment,
                        bBypassMetadataToCommentP4Client,
                        commentSeparator,
                        bIsCaseInsensitive,
                        maxThreads,
                        p4Params,
                        p4RevisionStorage,
                        syncStorage,
                        syncReport,
                        fileDownloader,
                        itemHandler);
                }

                // Reached only when the loop ends without an exception.
                syncPhaseExport.SetAsCompleted();
            }
            finally
            {
                // Runs even when a push throws, so the temporary workspace and its folder never
                // outlive the call.
                P4CommandLine.DeleteWorkspace(
                    P4DepotPaths.GetRootFolder(p4MainBranch, p4BranchesFolder),
                    freeP4ClientFolder.ClientName,
                    freeP4ClientFolder.ClientRootPath, p4Params);

                SafeDirectoryDeleteRecursive.Delete(freeP4ClientFolder.ClientRootPath);
                syncTimer.Print();
            }
        }

        /// <summary>
        /// Entries without a changeset are not indexed; with duplicate ids the last entry wins.
        /// </summary>
        static void IndexChangesetsByCsetId(
            List<ChangelistToPush> changelistsToPush,
            Dictionary<long, ChangesetInfo> changesetByCsetIdCache)
        {
            foreach (ChangelistToPush changelist in changelistsToPush)
            {
                if (changelist.Changeset == null)
                {
                    continue;
                }

                changesetByCsetIdCache[changelist.Changeset.ChangesetId] = changelist.Changeset;
            }
        }

        /// <summary>
        /// Creates the p4 counterpart of a Plastic branch. A base changeset of 0 only records the
        /// mapping (plus a stream when needed). Otherwise it populates the new path from the p4
        /// changelist that matches the base changeset, or from the last synced changeset of the
        /// source branch when the base has no mapping. Each failure is reported as a skipped branch
        /// and the method returns without saving a mapping.
        /// </summary>
        static void CreateBranch(
            RepositoryInfo repInfo,
            BranchInfo branch,
            Int64 baseCset,
            BranchInfo mainBranch,
            string p4MainBranch,
            string p4BranchesFolder,
            string p4ClientName,
            bool bIncludeTraceInfoInComment,
            bool bBypassMetadataToCommentP4Client,
            string commentSeparator,
            P4Params p4Params,
            P4RevisionStorage revisionStorage,
            SyncStorage syncStorage,
            SyncReport report,
            Dictionary<long, ChangesetInfo> changesetByCsetIdCache,
            IItemHandler itemHander,
            bool bIsStreamDepot)
        {
            string p4BranchPath = GetP4BranchPath(
                branch,
                mainBranch,
                p4MainBranch,
                p4BranchesFolder,
                bIsStreamDepot);

            // May return the path with a numeric suffix when the computed path is already taken in
            // p4.
            p4BranchPath = GetUnusedP4BranchPath(p4BranchPath, p4Params);

            string branchName = TranslateP4BranchPath.GetNameFromBranchPath(p4BranchPath);

            // A base of 0 means no parent changeset. The mapping is saved first, so even a failed
            // stream creation leaves the branch mapped. Non-stream depots and the main path need
            // nothing created.
            if (baseCset == 0)
            {
                syncStorage.SaveBranchMapping(branch.Id, p4BranchPath, baseCset);

                if (!bIsStreamDepot || p4BranchPath == p4MainBranch)
                    return;

                try
                {
                    P4CommandLine.CreateMainlineStream(
                        p4BranchPath,
                        branchName,
                        p4Params);
                }
                catch
                {
                    string reason = string.Format(
                        "The branch stream '{0}' cannot be created in p4 (path '{1}').",
                        branch.Name, p4BranchPath);

                    report.AddSkippedBranch(branch.BranchName, reason);
                }

                return;
            }

            // Fetched base changesets are cached for later branches that share the same base.
            if (!changesetByCsetIdCache.TryGetValue(baseCset, out ChangesetInfo baseCsetInfo))
            {
                baseCsetInfo = itemHander.GetChangesetInfo(branch.RepId, baseCset);
                changesetByCsetIdCache[baseCset] = baseCsetInfo;
            }

            TranslatedForeignReference baseBranchMapping;
            // The branch the base changeset belongs to must already exist in p4, because its
            // reference is the populate source.
            if (!syncStorage.TryGetBranchMapping(baseCsetInfo.BranchId, out baseBranchMapping))
            {
                string reason = string.Format(
                    "The branch '{0}' cannot be created because its source branch (csId:{1}, brId:{2}) doesn't exist on p4.",
                    branch.Name,
                    baseCsetInfo.ChangesetId,
                    baseCsetInfo.BranchId);

                report.AddSkippedBranch(branch.BranchName, reason);
                mLog.Error(reason);

                return;
            }

            // For example, branch "/main/task" with comment 'fix "x"' gives: Create branch
            // '/main/task': fix 'x'.
            string branchComment = string.Format(
                "Create branch '{0}'",
                branch.Name);

            if (!string.IsNullOrEmpty(branch.Comment))
                branchComment += ": " + EscapeComment(branch.Comment);

            string branchOwner = TryGetUserName(repInfo.Server, branch.Owner);

            // The timestamp uses the "s" format, the sortable ISO 8601 pattern, and is added
            // whenever trace info is requested or metadata goes into the comment.
            if (bBypassMetadataToCommentP4Client || bIncludeTraceInfoInComment)
            {
                branchComment = string.Format(
                    "{0}{1}Branch created in PlasticSCM by '{2}' on {3}",
                    branchComment,
                    commentSeparator,
                    branchOwner,
                    branch.LocalTimeStamp.ToString("s"));
            }

            int baseChangesetIdInP4;

            // When the base changeset has no p4 changelist, baseCset is reassigned to the source
            // branch's last synced changeset, so the mappings saved below refer to that fallback.
            if (!TryGetP4ChangelistFromMapping(baseCset, syncStorage, out baseChangesetIdInP4))
            {
                mLog.WarnFormat(
                    "The branch '{0}' base (cs:{1}) cannot be used because it doesn't exist on p4." +
                    "Using last synchronized changeset on the source branch (cs:{2}).",
                    branch.Name, baseCset, baseBranchMapping.CsetId);

                baseCset = baseBranchMapping.CsetId;

                if (!TryGetP4ChangelistFromMapping(baseCset, syncStorage, out baseChangesetIdInP4))
                {
                    string reason = string.Format(
                        "The branch '{0}' cannot be created because its source branch reference (csId:{1}, brId:{2}) doesn't exist on p4.",
                        branch.Name,
                        baseCset,
                        baseCsetInfo.BranchId);

                    report.AddSkippedBranch(branch.BranchName, reason);
                    mLog.Error(reason);

                    return;
                }
            }

            int newP4branchChangeslistId;
            try
            {
                // In a stream depot the branch stream is created before it is populated; a failure
                // in either lands in the catch below.
                if (bIsStreamDepot)
                    P4CommandLine.CreateMainlineStream(
                        p4BranchPath,
                        branchName,
                        p4Params);

                // The returned changelist id is -1 when no changelist is available; that value is
                // checked below.
                newP4branchChangeslistId = P4CommandLine.PopulateBranch(
                    baseBranchMapping.Reference,
                    baseChangesetIdInP4,
                    p4BranchPath,
                    branchComment,
                    p4Params);
            }
            catch (Exception ex)
            {
                string reason = string.Format(
                    "The branch '{0}' cannot be populated in p4 (path '{1}').",
                    branch.Name, p4BranchPath);

                mLog.ErrorFormat("{0} Error: {1}", reason, ex.Message);
                mLog.DebugFormat("StackTrace: {0}{1}", Environment.NewLine, ex.StackTrace);

                report.AddSkippedBranch(branch.BranchName, reason);
                return;
            }

            MapP4PushedRevisions.MapPopulateBranch(
                p4BranchPath,
                newP4branchChangeslistId,
                revisionStorage,
                p4Params);

            // The changeset mapping is saved only for a real changelist, but the branch mapping is
            // saved in either case.
            if (newP4branchChangeslistId != -1)
                syncStorage.SaveChangesetMapping(baseCset, newP4branchChangeslistId);
            syncStorage.SaveBranchMapping(branch.Id, p4BranchPath, baseCset);

            // Owner and date are set on the changelist only when they are not already carried in
            // the comment and a changelist exists.
            if (bBypassMetadataToCommentP4Client || newP4branchChangeslistId == -1)
                return;

            UpdateChangelistMetadata(
                newP4branchChangeslistId,
                branchOwner,
                branch.UtcTimeStamp,
                p4ClientName,
                p4Params);
        }

        /// <summary>
        /// The main branch always maps to p4MainBranch. Other branches are named relative to the
        /// main branch, in stream or classic form, and placed under p4BranchesFolder.
        /// </summary>
        static string GetP4BranchPath(
            BranchInfo branch,
            BranchInfo mainBranch,
            string p4MainBranch,
            string p4BranchesFolder,
            bool bIsStreamDepot)
        {
            if (branch.Id == mainBranch.Id)
                return p4MainBranch;

            string p4BranchName = bIsStreamDepot ?
                TranslateP4BranchPath.Stream.GetP4StreamName(branch.Name, mainBranch.Name) :
                TranslateP4BranchPath.GetP4BranchName(branch.Name, mainBranch.Name);

            return TranslateP4BranchPath.FromP4BranchName(p4BranchName, p4BranchesFolder);
        }

        /// <summary>
        /// Tries the path, then path-0 up to path-9. For example, if task and task-0 exist but
        /// task-1 is free, task-1 is returned. If all eleven exist, the original path is returned
        /// unchanged.
        /// </summary>
        static string GetUnusedP4BranchPath(string p4BranchPath, P4Params p4Params)
        {
            if (!P4CommandLine.ExistsPath(p4BranchPath, p4Params))
                return p4BranchPath;

            const int MAX_BRANCH_SUFIX = 10;
            for (int i = 0; i < MAX_BRANCH_SUFIX; i++)
            {
                string branchPath = p4BranchPath + "-" + i.ToString();

                if (P4CommandLine.ExistsPath(branchPath, p4Params))
                    continue;

                return branchPath;
            }

            return p4BranchPath;
        }

        /// <summary>
        /// Mappings are stored as strings; a stored value that does not parse as an int is treated
        /// like a missing mapping, and changelistId is set to -1.
        /// </summary>
        static bool TryGetP4ChangelistFromMapping(
            long csetId,
            SyncStorage syncStorage,
            out int changelistId)
        {
            string changelistIdString;
            if (syncStorage.TryGetChangesetMapping(csetId, out changelistIdString) &&
                int.TryParse(changelistIdString, out changelistId))
            {
                return true;
            }

            changelistId = -1;
            return false;
        }

        /// <summary>
        /// Diffs the changeset against ParentForPush and applies the result to the client. When
        /// nothing is applied, it still maps the changeset and advances the branch mapping. When
        /// the submit fails, it reports the changeset and clears pending changelists. On success it
        /// maps the p4 revisions and then saves both mappings.
        /// </summary>
        static void PushChangelist(
            RepositoryInfo repInfo,
            ChangelistToPush changelistToPush,
            string p4BranchPath,
            string p4ClientName,
            string p4ClientRootPath,
            bool bIncludeTraceInfoInComment,
            bool bBypassMetadataToCommentP4Client,
            string commentSeparator,
            bool bIsCaseInsensitive,
            int p4MaxThreads,
            P4Params p4Params,
            P4RevisionStorage revisionStorage,
            SyncStorage syncStorage,
            SyncReport report,
            FileDownloader downloader,
            IItemHandler itemHandler)
        {
            DiffModifiers diffModifiers =
                DiffModifiers.ReturnForApplying |
                DiffModifiers.ExtendedMergeInfo |
                DiffModifiers.DontAllowPrune;

            DiffResult diffResult = itemHandler.Diff(
                repInfo.Id,
                changelistToPush.ParentForPush,
                changelistToPush.Changeset.ChangesetId,
                diffModifiers);

            bool bAreChangesPushedToBranch = TryToApplyChangesToP4Client(
                repInfo,
                diffResult,
                changelistToPush.Changeset.ChangesetId,
                p4BranchPath,
                p4ClientName,
                p4ClientRootPath,
                bIsCaseInsensitive,
                p4MaxThreads,
                p4Params,
                syncStorage,
                report,
                downloader,
                itemHandler);

            // Even with nothing submitted, the changeset gets a changelist mapping and becomes the
            // branch's last synced changeset, so later branches and empty changesets can find a
            // base through it.
            if (!bAreChangesPushedToBranch)
            {
                SaveEmptyChangesetMapping(changelistToPush, syncStorage);

                syncStorage.SaveBranchMapping(
                    changelistToPush.Branch.Id,
                    p4BranchPath,
                    changelistToPush.Changeset.ChangesetId);
                return;
            }

            int changelistId;
            if (!TrySubmit(
                repInfo,
                changelistToPush.Changeset.ChangesetId,
                EscapeComment(changelistToPush.Changeset.Comment),
                TryGetUserName(repInfo.Server, changelistToPush.Changeset.Owner),
                changelistToPush.Changeset.UtcTimeStamp,
                p4ClientName,
                p4ClientRootPath,
                bIncludeTraceInfoInComment,
                bBypassMetadataToCommentP4Client,
                commentSeparator,
                bIsCaseInsensitive,
                p4MaxThreads,
                p4Params,
                report,
                out changelistId))
            {
                int csetId = (int)changelistToPush.Changeset.ChangesetId;
                string reason = string.Format(
                    "The changelist cannot be submitted to p4 (cs:{0}).", csetId);

                report.AddSkippedChangeset(csetId, reason);
                // "//..." covers the whole client, so every pending changelist is cleaned and the
                // next entry starts from an empty workspace.
                P4CommandLine.CleanWorkspacePengingChangelists(
                    "//...",
                    p4ClientName,
                    p4ClientRootPath,
                    p4Params);
                return;
            }

            // Revisions are mapped from the same diffs that were applied, against the changelist
            // number that was finally submitted.
            MapP4PushedRevisions.MapSubmit(
                p4BranchPath,
                changelistId,
                diffResult.Diffs,
                bIsCaseInsensitive,
                revisionStorage,
                p4Params);

            syncStorage.SaveChangesetMapping(changelistToPush.Changeset.ChangesetId, changelistId);

            syncStorage.SaveBranchMapping(
                changelistToPush.Branch.Id,
                p4BranchPath,
                changelistToPush.Changeset.ChangesetId);
        }

        /// <summary>
        /// Maps a changeset that produced no p4 changes to an existing changelist. It first tries
        /// the changelist of the branch's last synced changeset (for example, a branch at changeset
        /// 40 mapped to 1200 gives 1200), then the changelist of ParentForPush. If neither exists,
        /// nothing is saved.
        /// </summary>
        static void SaveEmptyChangesetMapping(
            ChangelistToPush changelistToPush,
            SyncStorage syncStorage)
        {
            TranslatedForeignReference baseBranchMapping;
            if (syncStorage.TryGetBranchMapping(changelistToPush.Branch.Id, out baseBranchMapping) &&
                TryGetP4ChangelistFromMapping(baseBranchMapping.CsetId, syncStorage, out int baseP4Changelist))
            {
                syncStorage.SaveChangesetMapping(
                    changelistToPush.Changeset.ChangesetId,
                    baseP4Changelist);
                return;
            }

            if (!TryGetP4ChangelistFromMapping(
                changelistToPush.ParentForPush,
                syncStorage,
                out int newBaseP4Changelist))
            {
                return;
            }

            syncStorage.SaveChangesetMapping(
                changelistToPush.Changeset.ChangesetId,
                newBaseP4Changelist);
        }

        /// <summary>
        /// When the SEID cannot be resolved, a warning is logged and its raw data is used as the
        /// name, so a missing user never blocks a push.
        /// </summary>
        static string TryGetUserName(string server, SEID user)
        {
            try
            {
                return UserInfo.Get().GetNameFromSeidOnServer(server, user);
            }
            catch (Exception ex)
            {
                mLog.WarnFormat(
                    "User name cannot be resolved for '{0}'. Error: {1}", user.Data, ex.Message);
                return user.Data;
            }
        }

        /// <summary>
        /// Submits the workspace. If p4 leaves the changelist pending, it fixes file types, reverts
        /// files that cannot be submitted, resolves merges and then submits the pending changelist.
        /// It returns false with -1 on any exception, and false when the first submit gives -1 or
        /// the reverts leave nothing to submit.
        /// </summary>
        static bool TrySubmit(
            RepositoryInfo repInfo,
            long changesetId,
            string csetComment,
            string csetOwner,
            DateTime csetDate,
            string p4ClientName,
            string p4ClientRootPath,
            bool bIncludeTraceInfoInComment,
            bool bBypassMetadataToCommentP4Client,
            string commentSeparator,
            bool bIsCaseInsensitive,
            int p4MaxThreads,
            P4Params p4Params,
            SyncReport report,
            out int changelistId)
        {
            try
            {
                string comment = csetComment;

                if (bBypassMetadataToCommentP4Client || bIncludeTraceInfoInComment)
                {
                    // Gives, for example: comment, separator, then Changeset created in PlasticSCM
                    // by 'user' on <local time> (cs:12@<repository spec>).
                    comment = string.Format(
                        "{0}{1}Changeset created in PlasticSCM by '{2}' on {3} (cs:{4}@{5})",
                        csetComment,
                        commentSeparator,
                        csetOwner,
                        csetDate.ToLocalTime().ToString("s"),
                        changesetId,
                        repInfo.GetRepSpec().ToDisplayString());
                }

                P4CommandLine.SubmitResult result = P4CommandLine.TrySubmitWithErrorsCheck(
                    comment,
                    p4ClientName,
                    p4MaxThreads,
                    p4Params);

                changelistId = result.ChangelistId;

                // -1 means p4 created no changelist for the submit.
                if (changelistId == -1)
                    return false;

                if (result.IsPending && result.FilesToResetType.Count > 0)
                {
                    List<P4FileMetaData> paths = GetFileTypesFromP4(
                        result.FilesToResetType,
                        p4ClientName,
                        p4ClientRootPath,
                        p4Params);

                    // Pairs entries by index, so the metadata list must have at least as many
                    // entries as FilesToResetType; each type is applied in lowercase.
                    for (int i = 0; i < result.FilesToResetType.Count; i++)
                    {
                        P4CommandLine.SetFileTypeForChangelist(
                            result.FilesToResetType[i],
                            paths[i].Type.ToString().ToLower(),
                            p4ClientName,
                            result.ChangelistId,
                            p4Params);
                    }
                }


                // Files p4 refused are reverted and reported. If that leaves the workspace empty,
                // the changeset counts as not submitted.
                if (result.IsPending && result.FilesToRevert.Count > 0)
                {
                    RevertNotSubmittedFiles(
                        (Int32)changesetId,
                        result.FilesToRevert,
                        p4ClientName,
                        p4ClientRootPath,
                        bIsCaseInsensitive,
                        p4Params,
                        report);

                    if (P4CommandLine.IsEmptySubmit(p4ClientName, p4Params))
                        return false;
                }

                // Remaining merges are resolved before the pending changelist is submitted, so the
                // submit is not blocked by unresolved files.
                if (result.AreMergesStillPending)
                    P4CommandLine.ResolveAllWorkspace(p4ClientName, p4Params);

                if (result.IsPending)
                {
                    // The id returned by this submit replaces the pending changelist number, and
                    // it is the one mapped by the caller.
                    changelistId = P4CommandLine.SubmitPendingChangelist(
                        changelistId,
                        p4ClientName,
                        p4MaxThreads,
                        p4Params);
                }

                // With the bypass flag, owner and date were already written into the comment, so
                // the changelist is left as submitted.
                if (bBypassMetadataToCommentP4Client)
                    return true;

                UpdateChangelistMetadata(
                    changelistId,
                    csetOwner,
                    csetDate,
                    p4ClientName,
                    p4Params);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "The changelist cannot be submitted to p4(cs:{0}). Error: {1}",
                    changesetId, ex.Message);
                mLog.DebugFormat("StackTrace: {0}{1}", Environment.NewLine, ex.StackTrace);

                changelistId = -1;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Each refused path has only its pending change reverted and is reported under its Plastic
        /// path as a skipped change of the changeset.
        /// </summary>
        static void RevertNotSubmittedFiles(
            Int32 changesetId,
            List<string> filesToRevert,
            string p4ClientName,
            string p4ClientRootPath,
            bool bIsCaseInsensitive,
            P4Params p4Params,
            SyncReport report)
        {
            StringComparison pathComparison = bIsCaseInsensitive ?
                StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

            foreach (string failedPath in filesToRevert)
            {
                P4CommandLine.RevertPendingChangeOnlyMetadata(failedPath, p4ClientName, p4Params);

                string cmPath = GetCmPathFromFailedPath(
                    failedPath, p4ClientRootPath, pathComparison);

                report.AddSkippedChange(changesetId, cmPath, "The file cannot be submitted");
            }
        }

        /// <summary>
        /// Turns a client-local path back into a Plastic path. For example, with root
        /// C:\tmp\p4push_1, the path C:\tmp\p4push_1\src\a.c becomes \src\a.c and then /src/a.c. A
        /// path not under the root, or one that only shares its prefix, is returned unchanged.
        /// </summary>
        static string GetCmPathFromFailedPath(
            string failedPath, string p4ClientRootPath, StringComparison pathComparison)
        {
            if (!failedPath.StartsWith(p4ClientRootPath, pathComparison) ||
                (failedPath[p4ClientRootPath.Length] != Path.DirectorySeparatorChar))
            {
                return failedPath;
            }

            string plasticPath = failedPath.Substring(p4ClientRootPath.Length);

            return (Path.DirectorySeparatorChar == '/') ?
                plasticPath :
                plasticPath.Replace(Path.DirectorySeparatorChar, '/');
        }

        /// <summary>
        /// Returns true only when the diffs are non-empty, apply without exception, change at least
        /// one item and leave something to submit. Empty diffs are only logged; the other three
        /// failures also report the changeset as skipped.
        /// </summary>
        static bool TryToApplyChangesToP4Client(
            RepositoryInfo repInfo,
            DiffResult diffResult,
            Int64 changesetIdToPush,
            string p4BranchPath,
            string p4ClientName,
            string p4ClientRootPath,
            bool bIsCaseInsensitive,
            int p4MaxThreads,
            P4Params p4Params,
            SyncStorage syncStorage,
            SyncReport report,
            FileDownloader downloader,
            IItemHandler itemHandler)
        {
            if (diffResult.Diffs.Count == 0)
            {
                mLog.InfoFormat(
                    "The plastic diffs (cs:{0}) were empty. Nothing to apply.",
                    changesetIdToPush);

                return false;
            }

            bool bChangesApplied;
            try
            {
                bChangesApplied = ApplyDiffsOnP4Client.ApplyChanges(
                    repInfo,
                    diffResult,
                    (int)changesetIdToPush,
                    p4BranchPath,
                    p4ClientName,
                    p4ClientRootPath,
                    bIsCaseInsensitive,
                    p4MaxThreads,
                    p4Params,
                    syncStorage,
                    report,
                    downloader,
                    itemHandler);
            }
            catch (Exception ex)
            {
                string reason = string.Format(
                    "Cannot apply plastic diffs in p4 client (cs:{0}). Error: {1}",
                    changesetIdToPush, ex.Message);

                report.AddSkippedChangeset((int)changesetIdToPush, reason);
                mLog.Error(reason);
                mLog.DebugFormat("StackTrace:{0}{1}", Environment.NewLine, ex.StackTrace);
                return false;
            }

            if (!bChangesApplied)
            {
                string reason = string.Format(
                    "No change could be applied from plastic diffs (cs:{0}).",
                    changesetIdToPush);

                report.AddSkippedChangeset((int)changesetIdToPush, reason);
                mLog.Info(reason);
                return false;
            }

            if (P4CommandLine.IsEmptySubmit(p4ClientName, p4Params))
            {
                string reason = string.Format(
                    "The p4 client didn't have changes to submit (cs:{0}).",
                    changesetIdToPush);

                report.AddSkippedChangeset((int)changesetIdToPush, reason);
                mLog.Info(reason);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Errors are logged, not thrown, so a changelist that was already submitted stays mapped
        /// even if its owner and date cannot be changed.
        /// </summary>
        static void UpdateChangelistMetadata(
            int changeslistId,
            string owner,
            DateTime utc,
            string p4Client,
            P4Params p4Params)
        {
            try
            {
                P4CommandLine.UpdateChangelist(changeslistId, owner, utc, p4Client, p4Params);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "The metadata for the changelist {0} cannot be updated. Error: {1}",
                    changeslistId, ex.Message);
                mLog.DebugFormat("StackTrace:{0}{1}", Environment.NewLine, ex.StackTrace);
            }
        }

        /// <summary>
        /// Learns the file types p4 would give the listed files. Each file is copied under a
        /// GUID-prefixed name into the client root and opened for add, so p4 detects its type. The
        /// metadata is read, the default changelist is reverted and the copies are deleted. The
        /// caller pairs the returned list with the input by index.
        /// </summary>
        static List<P4FileMetaData> GetFileTypesFromP4(
            List<string> pathsToResetType,
            string p4ClientName,
            string p4ClientRootPath,
            P4Params p4Params)
        {
            List<string> fileNeedFileType = new List<string>();

            foreach (string filePath in pathsToResetType)
            {
                string tmpPath = Path.Combine(p4ClientRootPath, Guid.NewGuid().ToString() +
                    "." + Path.GetFileName(filePath));

                File.Copy(filePath, tmpPath);

                fileNeedFileType.Add(tmpPath);
            }

            P4CommandLine.Add(fileNeedFileType, p4ClientName, p4Params, true);

            List<P4FileMetaData> paths = P4CommandLine.GetPathsFileMetadata(
                fileNeedFileType, p4ClientName, p4Params);

            P4CommandLine.RevertDefaultChangelist("//...", p4ClientName, p4Params);

            foreach (string tmpFile in fileNeedFileType)
                File.Delete(tmpFile);

            return paths;
        }

        /// <summary>
        /// Replaces every double quote with a single quote, so say "x" becomes say 'x'; null and
        /// empty comments are returned as they are.
        /// </summary>
        static string EscapeComment(string comment)
        {
            if (string.IsNullOrEmpty(comment) || !comment.Contains("\""))
                return comment;

            return comment.Replace("\"", "'");
        }

        /// <summary>
        /// Shared by every method; output goes to the "sync" logger.
        /// </summary>
        static readonly ILog mLog = LogManager.GetLogger("sync");
    }
}
