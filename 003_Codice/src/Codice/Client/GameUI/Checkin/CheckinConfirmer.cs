/*
 * Confirms a prepared checkin tree on the server and then brings the local workspace in line with
 * the server's result. ConfirmCheckin opens a workspace transaction (except for shelves) and a
 * server transaction, then sends the tree through ConfirmCheckinOnServer. It builds a result
 * finder that maps local nodes to the server's result tree and passes it to the shared
 * ResultUpdater. It commits both transactions and records newly added directories as fully
 * checked. Shelves only update an xlink target and commit the server transaction. An after-checkin
 * trigger, when the result reports one, runs last, and its failure is stored on the tree instead
 * of being thrown.
 */
using System;
using System.Collections.Generic;

using Codice.CM.WorkspaceServer;
using Codice.CM.WorkspaceServer.DataStore;
using Codice.CM.WorkspaceServer.Tree.GameUI.Checkin;
using Codice.LogWrapper;
using Codice.Client.BaseCommands.BranchExplorer;
using Codice.Client.BaseCommands.CheckIn.Progress;
using Codice.Client.BaseCommands.Merge;
using Codice.Client.Commands.CheckIn;
using Codice.Client.Commands.Tree;
using Codice.Client.Commands.Xlinks;
using Codice.CM.Common;
using Codice.CM.Common.Checkin;
using Codice.CM.Common.Checkin.Partial;
using Codice.CM.Common.Checkin.Partial.SameData;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Partial;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Tree;
using Codice.CM.Interfaces;
using Codice.Client.Common;
using Codice.Client.Common.EventTracking;
using Codice.Client.Common.Threading;
using Codice.Client.Common.GameUI;
using Codice.Client.Common.Tree;
using Codice.Client.Common.Xlinks;
using Codice.Client.GameUI.Checkin.Confirm;
using Codice.Client.GameUI.Checkin.SameData;

namespace Codice.Client.GameUI.Checkin
{
    /// <summary>
    /// One instance serves one workspace: it keeps the workspace, the changes finder and a
    /// ResultUpdater built from them for every checkin it confirms.
    /// </summary>
    class CheckinConfirmer
    {
        internal CheckinConfirmer(
            WorkspaceInfo wkInfo,
            CheckinChangesFinder<TreeChangedNode> ciChangesFinder,
            bool bKeepLocked)
        {
            mWkInfo = wkInfo;
            mbKeepLocked = bKeepLocked;
            mCiChangesFinder = ciChangesFinder;

            // Built once and shared by the reused-directories update and UpdateResult, so both
            // write workspace results with the same keep-locked setting.
            mWkUpdater = new ResultUpdater(wkInfo, ciChangesFinder, mbKeepLocked);
        }

        internal void ConfirmCheckin(
            CheckinTree ciTree,
            AddedDirsLoadedFromHead reusedDirs,
            string comment)
        {
            // Every later server call uses this resolved server name, including commit, rollback
            // and the trigger, so they all go to the same connection.
            string dedicatedServer = CmConnection.Get().GetDedicatedServer(ciTree.RepInfo.Server);

            // A shelve leaves the workspace unchanged, so it gets no workspace transaction; each
            // later workspace commit or rollback is guarded by the same IsShelve test so the two
            // stay paired.
            if (!ciTree.IsShelve)
                TransactionManager.Get().CreateWorkspaceTransaction(
                    mWkInfo, LockingOperationType.Checkin);

            // Declared outside the try because they are read after it; every path that leaves the
            // try without assigning them either returns or rethrows.
            Guid transactionId;
            CheckInResult checkInResult;
            IList<TreeChangedNode> newItems;
            IResultFinder resultFinder;

            try
            {
                // The transaction id is kept to run the after-checkin trigger once both
                // transactions are committed.
                transactionId = TransactionManager.Get().CreateServerTransaction();
                try
                {
                    checkInResult = ConfirmCheckinOnServer(
                        dedicatedServer, ciTree, comment);

                    // A null result rolls back both transactions and returns.
                    if (checkInResult == null)
                    {
                        TransactionManager.Get().RollbackServerTransaction(dedicatedServer);
                        if (!ciTree.IsShelve)
                            TransactionManager.Get().RollbackWorkspaceTransaction(mWkInfo);
                        return;
                    }

                    // A shelve stops here after committing the server side: no workspace update,
                    // no fully checked directories and no trigger.
                    if (ciTree.IsShelve)
                    {
                        if (ciTree.XlinkNode != null)
                        {
                            UpdateXlinkTargetCset(
                                ciTree.RepInfo,
                                dedicatedServer,
                                ciTree.XlinkNode.ClientXLink,
                                checkInResult.CreatedChangesetId);
                        }

                        TransactionManager.Get().CommitServerTransaction(dedicatedServer);
                        ciTree.bIsCommited = true;
                        ciTree.CreatedChangesetId = checkInResult.CreatedChangesetId;
                        return;
                    }

                    // Added directories reused from head are updated under this mount first,
                    // because the result finder is built with this mount's reused head item ids.
                    AddedDirsLoadedFromHeadUpdater.UpdateAddedDirsLoadedFromHeadUnderMount(
                        ciTree.Mount, reusedDirs,
                        mCiChangesFinder, mWkUpdater);

                    MountAddedDirsLoadedFromHead mountReused =
                        reusedDirs.GetMountAddedDirsLoadedFromHead(ciTree.Mount.Id);

                    // Added nodes are left out of this finder and translated separately by
                    // TranslateAddedNodes, whose output is also the list of new items saved later.
                    resultFinder = CheckinResultFinderBuilder<TreeChangedNode>
                        .BuildFinderWithoutAddedTranslation(
                            ciTree.Mount.Mount.Id,
                            ciTree.Mount.Mount.RepSpec,
                            checkInResult.Tree,
                            ciTree.HeadChgTree,
                            new SolveXlink(),
                            mCiChangesFinder,
                            mountReused.GetReusedHeadItemIds());

                    newItems =
                        CheckinResultFinderBuilder<TreeChangedNode>.TranslateAddedNodes(
                            checkInResult.Tree,
                            ciTree.HeadChgTree,
                            resultFinder,
                            new SolveCmPath());

                    // Reused items are merged into the finder only after added nodes are
                    // translated, so the added translation does not see them.
                    mountReused.UpdateResultFinderWithReusedItems(resultFinder);

                    // The workspace is written while the server transaction is still open; if this
                    // throws, the catch below rolls the server transaction back.
                    UpdateResult(
                        ciTree,
                        checkInResult,
                        dedicatedServer,
                        resultFinder);

                    TransactionManager.Get().CommitServerTransaction(dedicatedServer);

                    // Disk protection is updated after the server commit, using the same finder
                    // that mapped the result.
                    UpdateFsProtectionOnDisk.TryUpdate(
                        mWkInfo.ClientPath, ciTree.Mount.Id,
                        mCiChangesFinder, resultFinder);

                    ciTree.bIsCommited = true;
                    ciTree.CreatedChangesetId = checkInResult.CreatedChangesetId;
                }
                catch
                {
                    // Any failure after the server transaction was created rolls it back and
                    // rethrows, so the outer handlers then roll back the workspace transaction
                    // too.
                    TransactionManager.Get().RollbackServerTransaction(dedicatedServer);
                    throw;
                }

                // The workspace transaction is committed only once the whole server part has
                // completed without throwing.
                if (!ciTree.IsShelve)
                    TransactionManager.Get().CommitWorkspaceTransaction(mWkInfo);
            }
            catch (CmMergeNeededException)
            {
                // A merge-needed failure is swallowed: the server side was already rolled back by
                // the inner catch, the workspace is rolled back, it is logged, and bIsCommited
                // stays unset.
                if (!ciTree.IsShelve)
                    TransactionManager.Get().RollbackWorkspaceTransaction(mWkInfo);
                mLog.InfoFormat("Merge needed exception when checking in into rep:{0}",
                    ciTree.RepInfo.GetRepSpec());
                return;
            }
            catch
            {
                // Every other failure rolls back the workspace transaction and is rethrown to the
                // caller.
                if (!ciTree.IsShelve)
                    TransactionManager.Get().RollbackWorkspaceTransaction(mWkInfo);
                throw;
            }

            // Reached only on the non-shelve success path, after both commits, so directories are
            // recorded only for a checkin that went through.
            FullyCheckedDirectoriesAdder.SaveNewDirectories(
                mWkInfo, ciTree.Mount.Mount.Id, newItems, resultFinder);

            // The trigger runs only when the server result says one is configured.
            if (!checkInResult.HasAfterTrigger)
                return;

            try
            {
                ExecuteAfterCheckinTrigger(dedicatedServer, transactionId);
            }
            catch (Exception ex)
            {
                mLog.WarnFormat(
                    "The after-checkin trigger has failed for mount {0} on {1}. Error:{2}",
                    ciTree.Mount.RepSpec,
                    ciTree.Mount.MountPath,
                    ex.Message);
                // The error is kept on the tree and not thrown, so the checkin still counts as
                // committed.
                ciTree.AfterCiTriggerError = ex;
            }
        }

        /// <summary>
        /// Sends the head changed tree to the tree's branch, with the comment, the head changeset
        /// as parent and no pending merge links; a null result makes ConfirmCheckin roll back and
        /// return.
        /// </summary>
        CheckInResult ConfirmCheckinOnServer(
            string dedicatedServer, CheckinTree ciTree, string comment)
        {
            IItemHandler itemHandler = CmConnection.Get().GetItemHandler(dedicatedServer);

            CheckinSource ciSource = new CheckinSource();
            ciSource.comment = comment;
            ciSource.pendingMergeLinks = new SerializedPendingMergeLinks(null);
            ciSource.parentCset = ciTree.HeadChangeset;

            return itemHandler.CheckIn(
                ciTree.RepInfo.Id,
                ciTree.GetBranchId(),
                ciTree.HeadChgTree,
                ciSource,
                CheckinOptions.None);
        }

        /// <summary>
        /// For an xlink tree, it points the xlink at the new changeset and tells the finder about
        /// the changed xlink before the workspace is updated.
        /// </summary>
        void UpdateResult(
            CheckinTree ciTree,
            CheckInResult ciResult,
            string dedicatedServer,
            IResultFinder resultFinder)
        {
            if (ciTree.XlinkNode != null)
            {
                UpdateXlinkTargetCset(
                    ciTree.RepInfo,
                    dedicatedServer,
                    ciTree.XlinkNode.ClientXLink,
                    ciResult.CreatedChangesetId);

                resultFinder.UpdateXlinkResult(
                    ciTree.XlinkNode.ClientXLink.GUID,
                    ciTree.XlinkNode.ClientXLink);
            }

            // Checkin operations doesn't have XlinkResolutions
            mWkUpdater.UpdateCheckinResult(
                ciTree.Mount, ciTree.BrInfo, resultFinder, true);
        }

        /// <summary>
        /// The created changeset is read back to get its GUID; if the server cannot find it a
        /// CmException is thrown, which rolls back the transactions in ConfirmCheckin.
        /// </summary>
        static void UpdateXlinkTargetCset(
            RepositoryInfo repInfo,
            string dedicatedServer,
            Codice.Client.Commands.Xlinks.ClientXlink clientXLink,
            long createdChangesetId)
        {
            IItemHandler itemHandler = CmConnection.Get().GetItemHandler(dedicatedServer);

            ChangesetInfo createdChangesetInfo = 
                itemHandler.GetChangesetInfo(repInfo.Id, createdChangesetId);

            if (createdChangesetInfo == null)
                throw new CmException("CHANGESET_DOESNTEXIST", createdChangesetId);
            
            // Both the changeset GUID and its numeric id are set on the client xlink, which is
            // changed in place.
            clientXLink.SetNewChangeset(createdChangesetInfo.GUID);
            clientXLink.ChangesetId = createdChangesetId;
        }

        void ExecuteAfterCheckinTrigger(string server, Guid trId)
        {
            // The trigger is run on the same server that handled the checkin, identified by the
            // server transaction id.
            ITriggerHandler triggerHandler = CmConnection.Get().GetTriggerHandler(server);
            triggerHandler.ExecuteAfterTrigger(trId);
        }

        bool mbKeepLocked;
        WorkspaceInfo mWkInfo;
        ResultUpdater mWkUpdater;
        /// <summary>
        /// Shared with the ResultUpdater and with the added-directory, result-finder and
        /// disk-protection helpers, so all of them work on the same set of found changes.
        /// </summary>
        readonly CheckinChangesFinder<TreeChangedNode> mCiChangesFinder;

        static readonly ILog mLog = LogManager.GetLogger("Checkin");

        /// <summary>
        /// Adapter that gives the result finder builder the repository path of a node.
        /// </summary>
        class SolveCmPath : CheckinResultFinderBuilder<TreeChangedNode>.ISolveNodeCmPath
        {
            string CheckinResultFinderBuilder<TreeChangedNode>.ISolveNodeCmPath.GetCmPath(
                TreeChangedNode node)
            {
                return node.GetCmPath();
            }
        }

        /// <summary>
        /// Adapter that turns a server xlink into a client xlink relative to its parent repository,
        /// for use by the result finder.
        /// </summary>
        class SolveXlink : CheckinResultFinderBuilder<TreeChangedNode>.ISolveXlink
        {
            Xlink CheckinResultFinderBuilder<TreeChangedNode>.ISolveXlink.GetXlink(
                Xlink xlink, RepositorySpec parentRepSpec)
            {
                return XlinkResolver.Get().ConvertXlinkToClientXlink(xlink, parentRepSpec); 
            }
        }
    }
}
