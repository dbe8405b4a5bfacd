using System;
using System.IO;
using System.Linq;
using System.Collections;
using System.Collections.Generic;

using Codice.Client.Commands;
using Codice.Client.Commands.CheckIn;
using Codice.Client.Commands.Merge;
using Codice.Client.Commands.WkTree;
using Codice.Client.Commands.Tree;
using Codice.Client.Commands.Xlinks;
using Codice.Client.Common;
using Codice.Client.Common.Xlinks;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Tree;
using Codice.CM.Interfaces;
using Codice.CM.WorkspaceServer.Lock;
using Codice.CM.WorkspaceServer.Tree;
using Codice.CM.WorkspaceServer.DataStore.Merge;
using Codice.CM.WorkspaceServer.DataStore.IncomingChanges;
using Codice.LogWrapper;

using WkTree = Codice.Client.Commands.WkTree;

namespace Codice.CM.WorkspaceServer
{

    /// <summary>
    /// Has no instance fields, so each operation's behaviour depends only on its arguments and on
    /// the static transaction manager, tree caches, data stores and connection it calls into.
    /// </summary>
    public class OperationsHandler : IOperationsHandler
    {

        /// <summary>
        /// Lazily creates the instance kept in mInstance on the first call and returns that same
        /// object on later calls; the null check and assignment are not wrapped in any lock.
        /// </summary>
        public static OperationsHandler Get()
        {
            if (mInstance == null)
                mInstance = new OperationsHandler();
            return mInstance;
        }

        /// <summary>
        /// Adds every AddInfo inside a single Add workspace transaction and collects the created
        /// nodes. With IgnoreFailed, per-item exceptions and a null workspace become SkippedErrors
        /// and the rest still run. Without it, the first failure escapes to the outer catch, so
        /// every item added earlier in this call is rolled back. On each normal return
        /// AddWkTreeNode is set to an array, empty when nothing was added.
        /// </summary>
        public WkAddResult AddItem(
            WorkspaceInfo wkInfo,
            List<AddInfo> infos,
            OpAddOptions options)
        {
            WkAddResult wkAddResult = new WkAddResult();

            CmAssert.CheckForNullParam(infos);

            // An empty list returns an empty result before any transaction is opened or any branch
            // resolver is built.
            if (infos == null || infos.Count == 0)
            {
                wkAddResult.AddWkTreeNode = new WkTree.AddWorkspaceTreeNode[0];
                return wkAddResult;
            }

            // A null workspace fails on the first item's name unless IgnoreFailed is set. In that
            // case every item gets its own ISNOT_WK skipped error and nothing is added.
            if (wkInfo == null)
            {
                if (!IsOptionEnabled(OpAddOptions.IgnoreFailed, options))
                    throw new CmException("ISNOT_WK", infos[0].Name);

                foreach (AddInfo info in infos)
                {
                    wkAddResult.SkippedErrors.Add(
                        new ItemError(
                            info.Name,
                            new CmException("ISNOT_WK", info.Name)));
                }

                wkAddResult.AddWkTreeNode = new WkTree.AddWorkspaceTreeNode[0];
                return wkAddResult;
            }

            List<WkTree.AddWorkspaceTreeNode> addedNodes =
                new List<WkTree.AddWorkspaceTreeNode>();

            // The transaction is created before the try, so if creating it throws there is nothing
            // to roll back and the exception goes straight to the caller.
            TransactionManager.Get().CreateWorkspaceTransaction(
                wkInfo, LockingOperationType.Add);

            IWorkingBranchIdResolver coBrResolver =
                WorkingBranchResolverProvider.GetWorkingBranchResolver(wkInfo);

            // Enabling the resolved-branch cache lets the per-path
            // GetWorkingBranchIdWithBranchExpansionByPath calls made for each item reuse earlier
            // resolutions during this call.
            coBrResolver.EnableResolvedBranchCache();

            try
            {
                WorkspaceTree wkTree = WorkspaceTreeCache.GetWorkspaceTree(wkInfo);

                WorkspaceTreeOperations wkTreeOp =
                    new WorkspaceTreeOperations(wkInfo);

                // The node cache and the modifiable-xlink set are shared by all items of the loop,
                // so a parent looked up or an xlink check done for one path is reused for its
                // siblings.
                WorkspaceTreeNodeCache wkNodeCache = new WorkspaceTreeNodeCache();

                HashSet<string> modifiableXlinkCache = new HashSet<string>();

                foreach (AddInfo info in infos)
                {
                    try
                    {
                        WkTree.AddWorkspaceTreeNode added = AddItem(
                            wkInfo, info, options, wkTree, wkTreeOp,
                            coBrResolver, wkNodeCache, modifiableXlinkCache);

                        addedNodes.Add(added);
                    }
                    catch (Exception e)
                    {
                        // Without IgnoreFailed the exception is rethrown to the outer catch, which
                        // rolls back the whole workspace transaction, including items already
                        // appended to addedNodes.
                        if (!IsOptionEnabled(OpAddOptions.IgnoreFailed, options))
                            throw;

                        // The inner AddItem rejects a null info by throwing, which lands here; the
                        // skipped error then carries an empty name instead of dereferencing null.
                        ItemError itemError = new ItemError(
                            info == null ? string.Empty : info.Name, e);
                        wkAddResult.SkippedErrors.Add(itemError);
                    }
                }

                // Committed only after every item has been attempted, so with IgnoreFailed the
                // successful additions persist alongside the recorded skipped errors.
                TransactionManager.Get().CommitWorkspaceTransaction(wkInfo);
            }
            catch
            {
                TransactionManager.Get().RollbackWorkspaceTransaction(wkInfo);
                throw;
            }

            wkAddResult.AddWkTreeNode = addedNodes.ToArray();
            return wkAddResult;
        }

        /// <summary>
        /// Adds one item. It fails with ITEM_EXISTS if the path already has a loaded node, requires
        /// the parent directory to be loaded (PARENT_NOT_IN_REP otherwise), and optionally checks
        /// the path is not under a non-modifiable xlink. It then resolves and validates the working
        /// branch, checks out the parent if it is not already checked out, and creates the node
        /// with AddOnWk. All validation happens before the parent checkout, so a rejected item
        /// leaves the parent untouched.
        /// </summary>
        WkTree.AddWorkspaceTreeNode AddItem(
            WorkspaceInfo wkInfo,
            AddInfo info,
            OpAddOptions options,
            WorkspaceTree wkTree,
            WorkspaceTreeOperations wkTreeOp,
            IWorkingBranchIdResolver coBrResolver,
            WorkspaceTreeNodeCache wkNodeCache,
            HashSet<string> modifiableXlinkCache)
        {
            CmAssert.CheckForNullParams(info);
            CmAssert.CheckForEmptyStringParam(info.Name);

            string clientPath = info.Name;

            // The node cache passed in avoids repeated tree walks when many items share
            // directories; a non-null result means the path is already under version control.
            WorkspaceTreeNode wkNode =
                wkTree.GetLoadedRevisionForItemWithNodeCache(
                    clientPath, wkNodeCache);

            if (wkNode != null)
            {
                // The error reports the repository-relative path derived from the client path and
                // the workspace root rather than the local path.
                throw new CmException("ITEM_EXISTS",
                    WorkspacePath.ClientToCM(info.Name, wkInfo.ClientPath));
            }

            // For a client path such as "/wk/src/a.cs" the parent is "/wk/src"; that parent must
            // itself be a loaded workspace node.
            string parentPath =
                Path.GetDirectoryName(clientPath);
            CmAssert.CheckForEmptyStringParam(parentPath);

            WorkspaceTreeNode parentNode =
                wkTree.GetLoadedRevisionForItemWithNodeCache(parentPath, wkNodeCache);

            CmAssert.CheckCmNull(
                parentNode, "PARENT_NOT_IN_REP", clientPath, parentPath);

            if (!IsOptionEnabled(OpAddOptions.SkipUnderModifiableXlinkCheck, options))
            {
                wkTreeOp.CheckIsUnderModifiableXlink(
                    clientPath, modifiableXlinkCache);
            }

            // The working branch is resolved with branch expansion for the new item's own path and
            // checked before any workspace change is made, so an invalid branch aborts the item
            // without touching the parent.
            long coBrId = coBrResolver.GetWorkingBranchIdWithBranchExpansionByPath(clientPath);

            CheckoutBranchChecker.CheckCheckoutBranchId(coBrId);

            // The parent directory is checked out on the same branch id as the item before AddOnWk
            // creates the child under it.
            DoCheckout(wkTreeOp, parentNode, coBrId, parentPath);

            // Repository info and the default SEID come from the parent node's repository spec, so
            // an item added inside an xlinked repository uses that repository's server profile.
            return wkTreeOp.AddOnWk(
                GetRepInfo(parentNode.RepSpec), info, coBrId,
                GetDefaultSEIDForServer(parentNode.RepSpec.Server));
        }

        /// <summary>
        /// Looks up the connection profile configured for the server. With no profile it returns
        /// null and AddOnWk receives a null SEID; otherwise the SEID is built from the profile's
        /// server, working mode and security configuration.
        /// </summary>
        SEID GetDefaultSEIDForServer(string server)
        {
            CmConnection conn = CmConnection.Get();

            ServerProfile profile = conn.GetProfileManager().GetProfileForServer(server);

            if (profile == null)
                return null;

            return UserInfo.GetSeidFromConfiguration(
                profile.Server, profile.WorkingMode, profile.SecurityConfig, conn);
        }

        /// <summary>
        /// Checks in one mount's changed tree. It sends the tree to the dedicated server inside a
        /// server transaction, applies the returned tree to the workspace, clears the mount's
        /// stored merge data and conflict markers, releases edit locks, and commits the server and
        /// then the workspace transaction. Exceptions raised inside the outer try are not thrown:
        /// they go into CiError, the workspace transaction is rolled back, and whatever was cleared
        /// is written back. After-checkin triggers run only after both commits succeed.
        /// </summary>
        public WkCheckInResult OpCheckIn(Codice.Client.Commands.CheckIn.CheckinOperationData ciData)
        {
            // With no changed tree and no pending merge links there is nothing to commit, so an
            // empty result is returned before any transaction is opened.
            if (ciData.ChangedTree == null && ciData.PendingMergeLinks.Length == 0)
                return new WkCheckInResult();

            Guid serverTr;
            WkCheckInResult ciResult = new WkCheckInResult();
            List<string> afterTriggerServers = new List<string>();

            // previousTick and ticks mark the start of each phase so the performance log can
            // report per-phase milliseconds as the difference of two TickCount readings.
            int previousTick = Environment.TickCount;
            int ticks = previousTick;

            CheckinSource ciSource = BuildCheckinSourceFromData(ciData);

            // The dedicated server name is used for the item handler, the after-trigger list and
            // the server commit/rollback, so all server work of the checkin goes to the same
            // endpoint.
            string checkinServer = CmConnection.Get()
                .GetDedicatedServer(ciData.RepInfo.Server);
            // These flags record which stores this call has already cleared, so the failure path
            // restores exactly those and no others.
            bool mergesToCheckinCleaned = false;
            bool mergesChangesCleaned = false;

            // Stays null until the conflict markers have been read; a non-null set tells the
            // failure path to save those ids back.
            HashSet<long> conflictMarkerIdsBeforeClean = null;

            TransactionManager.Get().CreateWorkspaceTransaction(
                ciData.WkInfo, LockingOperationType.Checkin);

            CheckInResult ciRes;

            try
            {
                // serverTr is kept outside the try because ExecuteAfterCheckinTrigger needs it
                // after both transactions are committed.
                serverTr = TransactionManager.Get().CreateServerTransaction();

                try
                {
                    IItemHandler itemHandler = CmConnection.Get().GetItemHandler(checkinServer);

                    // Sends the changed tree and the checkin source for the target branch; the
                    // result carries the server-side tree, the created changeset id and whether an
                    // after trigger is pending.
                    ciRes = itemHandler.CheckIn(
                        ciData.RepInfo.Id, ciData.BrId,
                        ciData.ChangedTree, ciSource, 0);

                    // Recorded here and read only after the commits, so triggers never run for a
                    // checkin that was rolled back.
                    if (ciRes.HasAfterTrigger)
                        afterTriggerServers.Add(checkinServer);

                    ticks = Environment.TickCount;
                    mPerfLog.InfoFormat(
                        "Checkin -   OP - ItemHandler.Checkin: {0}ms (Server:{1})",
                        (ticks - previousTick),
                        ResolveServer.ToDisplayString(ciData.RepInfo.Server));
                    previousTick = ticks;

                    // Checked-out items are collected from the changed tree before the workspace
                    // is updated, and are handed to the unlock step afterwards.
                    List<TreeChangedNode> serverCheckouts =
                        LockedCandidatesSearcher.GetCheckedOutItems(ciData.ChangedTree);

                    WorkspaceTreeOperations wkTreeOp =
                        new WorkspaceTreeOperations(ciData.WkInfo);

                    // Rewrites RevInfo of each xlink node in the returned tree to the xlinked root
                    // revision before the tree is applied to the workspace.
                    FillXlinkRootRevisions(ciRes.Tree, ciData.RepInfo, ciData.RepInfo.Server);

                    // Computed before CheckinOnWk because the workspace update receives the new
                    // xlink target as an argument.
                    ciResult.NewXlinkTarget = GetNewXlinkTarget(ciData, ciRes.CreatedChangesetId, itemHandler);

                    ciResult.WkTreeNodes = wkTreeOp.CheckinOnWk(
                        ciData,
                        ciRes.Tree,
                        ciRes.CreatedChangesetId,
                        ciResult.NewXlinkTarget);

                    ticks = Environment.TickCount;
                    mPerfLog.InfoFormat(
                        "Checkin -   OP - Process WkRevisions : {0}ms", ticks - previousTick);
                    previousTick = ticks;

                    // The stored merge links and merge changes are cleared only after the
                    // workspace tree has been updated, so a failure in an earlier step leaves them
                    // in place and needs no restore.
                    MergesToCheckinDataStore.CleanMount(ciData.WkInfo, ciData.Mount.Mount);
                    mergesToCheckinCleaned = true;

                    MergesChangesDataStore.CleanMount(ciData.WkInfo, ciData.Mount.Id);
                    mergesChangesCleaned = true;

                    // Note that this is intentionally kept after the cleaning of the merges to checkin and the merges changes
                    conflictMarkerIdsBeforeClean = ConflictMarkersDataStore.GetItemIds(
                        ciData.WkInfo, ciData.Mount.Id);
                    // The ids read just above are the ones TryRestoreConflictMarkers saves back if
                    // unlocking, the server commit or the workspace commit fails.
                    ConflictMarkersDataStore.CleanMount(ciData.WkInfo, ciData.Mount.Id);

                    // Releases edit locks using the server checkouts gathered before the update
                    // together with the workspace nodes produced by CheckinOnWk.
                    UnlockItemsAfterCheckin(
                        ciData.WkInfo, ciData.Mount, ciData.Branch,
                        serverCheckouts, ciResult.WkTreeNodes);

                    // The server transaction is committed before the workspace transaction. If the
                    // workspace commit then throws, the outer catch still rolls the workspace back
                    // and restores the merge data while the server keeps the changeset.
                    TransactionManager.Get().CommitServerTransaction(checkinServer);

                    ciResult.CreatedChangesetId = ciRes.CreatedChangesetId;
                    ciResult.CreatedChangeset += ciRes.CreatedChangesets;
                }
                catch
                {
                    // Any failure during the server phase rolls back the server transaction and
                    // rethrows, so the outer catch also rolls back the workspace transaction and
                    // restores the cleared stores.
                    TransactionManager.Get().RollbackServerTransaction(checkinServer);
                    throw;
                }

                TransactionManager.Get().CommitWorkspaceTransaction(ciData.WkInfo);

                mPerfLog.InfoFormat("CheckIn -   OP - Commit: {0}ms", ticks - previousTick);
            }
            catch (Exception ex)
            {
                // The returned result keeps whatever fields were filled before the failure, such
                // as WkTreeNodes or NewXlinkTarget, alongside CiError.
                ciResult.CiError = ex;
                // The Try helpers log and swallow their own exceptions, so a failed rollback does
                // not prevent the restore steps below from running.
                TryRollbackWorkspaceTransaction(ciData.WkInfo);

                if (mergesToCheckinCleaned)
                    TryRestoreMergesToCheckin(ciData);

                if (mergesChangesCleaned)
                    TryRestoreMergesChanges(ciData);

                if (conflictMarkerIdsBeforeClean != null)
                    TryRestoreConflictMarkers(ciData, conflictMarkerIdsBeforeClean);

                return ciResult;
            }

            // Triggers run only when the server reported an after trigger; afterTriggerServers
            // then holds just the checkin server.
            if (!ciRes.HasAfterTrigger)
                return ciResult;

            ExecuteAfterCheckinTrigger(serverTr, afterTriggerServers, ciResult);

            return ciResult;
        }

        /// <summary>
        /// Clones the xlink found at the workspace base path and points the clone at the new
        /// changeset's GUID and id. The tree reader lock is held while the internal node is read
        /// and while the changeset info is fetched from the server.
        /// </summary>
        ClientXlink GetNewXlinkTarget(
            Codice.Client.Commands.CheckIn.CheckinOperationData ciData,
            long ciCset,
            IItemHandler itemHandler)
        {
            // If the checkin is done from a writable xlink directory that has been checked out then
            // we have to create a new xlink targetting the repository created by the checkin.
            // If we're working in the workspace root there's not need to create the new xlink

            if (ciData.Mount.IsWorkspaceRoot)
                return null;

            WorkspaceTree wkTree = WorkspaceTreeCache.GetWorkspaceTree(ciData.WkInfo);

            // UnsafeGetInternalNode is called only while this reader lock is held, here as in
            // IsXlink and GetCheckoutBranchId; the finally block releases the lock on every path,
            // including the early null return.
            wkTree.AcquireReaderLock();

            try
            {
                XlinkWorkspaceTreeNode xlinkNode =
                    wkTree.UnsafeGetInternalNode(ciData.WorkspaceBasePath)
                        as XlinkWorkspaceTreeNode;

                // A base path that is not an xlink node yields no new target, just as a
                // workspace-root mount does.
                if (xlinkNode == null)
                    return null;

                ChangesetInfo ciChangeset = itemHandler.GetChangesetInfo(
                    ciData.RepInfo.Id, ciCset);

                // The xlink is cloned so that changing its changeset does not alter the Xlink held
                // by the workspace tree node.
                ClientXlink newXlinkTarget = xlinkNode.Xlink.CloneClientXlink();
                newXlinkTarget.SetNewChangeset(ciChangeset.GUID);
                newXlinkTarget.ChangesetId = ciCset;

                return newXlinkTarget;
            }
            finally
            {
                wkTree.ReleaseReaderLock();
            }
        }

        /// <summary>
        /// Used on the failure paths of checkin and shelve. A rollback error is logged, with its
        /// stack trace at debug level, and swallowed, so the error already stored in CiError is the
        /// one the caller sees.
        /// </summary>
        void TryRollbackWorkspaceTransaction(WorkspaceInfo wkInfo)
        {
            try
            {
                TransactionManager.Get().RollbackWorkspaceTransaction(wkInfo);
            }
            catch (Exception e)
            {
                mCheckinLog.ErrorFormat(
                    "The rollback cannot be done on the workspace. Error: {0}", e.Message);

                mCheckinLog.Debug(e.StackTrace);
            }
        }

        /// <summary>
        /// Writes every pending merge link from ciData back into the merges-to-checkin store of the
        /// mount. Null links mean there is nothing to restore; the first store error stops the loop
        /// and is logged instead of thrown.
        /// </summary>
        void TryRestoreMergesToCheckin(Codice.Client.Commands.CheckIn.CheckinOperationData ciData)
        {
            if (ciData.PendingMergeLinks == null)
                return;

            try
            {
                IStoreMergeLinksToCheckin mergesToCheckinStorer =
                    MergeDataStoreFactory.BuildMergesToCheckinStorer();

                foreach (PendingMergeLink pendingMergeLink in ciData.PendingMergeLinks)
                    mergesToCheckinStorer.AddMerge(ciData.WkInfo, ciData.Mount.Mount, pendingMergeLink);
            }
            catch (Exception e)
            {
                mCheckinLog.ErrorFormat(
                    "The merge links cannot be restored for wk {0} mount {1}. Error: {2}",
                    ciData.WkInfo.ClientPath, ciData.Mount.MountPath, e.Message);
            }
        }

        /// <summary>
        /// Saves the conflict-marker item ids read before cleaning back for the mount; a store
        /// error is logged and swallowed so the checkin failure itself is what gets reported.
        /// </summary>
        void TryRestoreConflictMarkers(
            Codice.Client.Commands.CheckIn.CheckinOperationData ciData,
            HashSet<long> itemIds)
        {
            try
            {
                ConflictMarkersDataStore.Save(ciData.WkInfo, ciData.Mount.Id, itemIds);
            }
            catch (Exception e)
            {
                mCheckinLog.ErrorFormat(
                    "The conflict markers cannot be restored for wk {0} mount {1}. Error: {2}",
                    ciData.WkInfo.ClientPath, ciData.Mount.MountPath, e.Message);
            }
        }

        /// <summary>
        /// Re-adds the revision merges of each pending merge link to the merge-changes store of the
        /// mount. Links with null or empty RevisionMerges are skipped because they have no changes
        /// to store; the first store error ends the loop and is logged.
        /// </summary>
        void TryRestoreMergesChanges(Codice.Client.Commands.CheckIn.CheckinOperationData ciData)
        {
            if (ciData.PendingMergeLinks == null)
                return;

            try
            {
                foreach (PendingMergeLink pendingMergeLink in ciData.PendingMergeLinks)
                {
                    if (pendingMergeLink.RevisionMerges == null ||
                        pendingMergeLink.RevisionMerges.Length == 0)
                    {
                        continue;
                    }

                    MergesChangesDataStore.AddChanges(
                        ciData.WkInfo,
                        ciData.Mount.Id,
                        pendingMergeLink,
                        pendingMergeLink.RevisionMerges);
                }
            }
            catch (Exception e)
            {
                mCheckinLog.ErrorFormat(
                    "The merge changes cannot be restored for wk {0} mount {1}. Error: {2}",
                    ciData.WkInfo.ClientPath, ciData.Mount.MountPath, e.Message);
            }
        }

        /// <summary>
        /// Copies the comment, the pending merge links (wrapped for serialization), the UTC time
        /// ticks and the parent changeset id into the CheckinSource that both checkin and shelve
        /// send to the server.
        /// </summary>
        CheckinSource BuildCheckinSourceFromData(Codice.Client.Commands.CheckIn.CheckinOperationData ciData)
        {
            CheckinSource ciSource = new CheckinSource();
            ciSource.comment = ciData.Comment;
            ciSource.pendingMergeLinks = new SerializedPendingMergeLinks(ciData.PendingMergeLinks);
            ciSource.utcTimeTicks = ciData.UtcTimeTicks;
            ciSource.parentCset = ciData.ParentChangesetId;
            return ciSource;
        }

        /// <summary>
        /// Walks the result tree depth-first. On each xlink node with a readable Xlink it replaces
        /// RevInfo with the xlinked root revision, then switches parentRepInfo to the xlink's
        /// target repository for that node's subtree. Example: repository A has xlink /lib to B,
        /// and B has xlink /lib/x to C; /lib/x is resolved with B as its parent, not A.
        /// </summary>
        void FillXlinkRootRevisions(
            TreeNode resultNode, RepositoryInfo parentRepInfo, string ciServer)
        {
            if (resultNode == null)
                return;

            if (XlinkTreeNode.IsXlinkNode(resultNode))
            {
                Xlink xlink = XlinkTreeNode.GetXlink(resultNode);

                if (xlink != null)
                {
                    resultNode.RevInfo =
                        GetXlinkRootRevision(xlink, parentRepInfo, ciServer);

                    // Only the recursive calls below this node see the new parentRepInfo; siblings
                    // keep the repository passed in by their parent call.
                    parentRepInfo = XlinkResolver.Get().GetRepositoryInfo(xlink, parentRepInfo);
                }
            }

            if (!resultNode.HasChildren)
                return;

            foreach (TreeNode childNode in resultNode.Children)
            {
                FillXlinkRootRevisions(childNode, parentRepInfo, ciServer);
            }
        }

        /// <summary>
        /// When the xlinked repository is on another server than the checkin, the transaction id in
        /// the call context is cleared for the lookup and put back in finally. The lookup then runs
        /// without the checkin server transaction attached, and the id is restored even if the
        /// lookup throws.
        /// </summary>
        RevisionInfo GetXlinkRootRevision(
            Xlink xlink, RepositoryInfo parentRepInfo, string ciServer)
        {
            if (AreSameServer(xlink, parentRepInfo, ciServer))
            {
                return DoGetXlinkRootRevision(xlink, parentRepInfo);
            }

            Guid trId = CmCallContext.Current.GetCurrentTransaction();

            CmCallContext.Current.CleanCurrentTransaction();

            try
            {
                return DoGetXlinkRootRevision(xlink, parentRepInfo);
            }
            finally
            {
                CmCallContext.Current.SetCurrentTransaction(trId);
            }
        }

        /// <summary>
        /// Compares the checkin server with the server of the repository spec resolved for the
        /// xlink in the context of its parent repository.
        /// </summary>
        bool AreSameServer(Xlink xlink, RepositoryInfo parentRepInfo, string ciServer)
        {
            RepositorySpec repSpec =
                XlinkResolver.Get().GetValidRepositorySpec(xlink, parentRepInfo);

            return ServerLocator.Get().AreSameServer(ciServer, repSpec.Server);
        }

        RevisionInfo DoGetXlinkRootRevision(
            Xlink xlink, RepositoryInfo parenRepInfo)
        {
            return SelectorSolver.TreeSolver.GetXlinkedRootRevision(
                xlink,
                parenRepInfo);
        }

        /// <summary>
        /// Splits the path into parent directory and item name and returns the loaded node. It
        /// fails with CANT_LOCATE_REVISION_FOR_ITEM if the node or its revision info is missing;
        /// CheckoutItem uses it to report the node after a successful single-item checkout.
        /// </summary>
        WorkspaceTreeNode GetWkNode(
            WorkspaceInfo wkInfo,
            string path)
        {
            string itemName;
            string parentPath = WorkspacePath.GetWorkspaceItemDirectory(
                path, wkInfo.ClientPath, out itemName);

            WorkspaceTree wkTree =
                WorkspaceTreeCache.GetWorkspaceTree(wkInfo);

            WorkspaceTreeNode wkRev =
                wkTree.GetLoadedRevisionForItem(parentPath, itemName);

            CmAssert.CheckCmNull(wkRev, "CANT_LOCATE_REVISION_FOR_ITEM", path);
            CmAssert.CheckCmNull(wkRev.RevInfo, "CANT_LOCATE_REVISION_FOR_ITEM", path);

            return wkRev;
        }

        /// <summary>
        /// Sends the changed tree to the server as a checkin with -1 as the branch id, under a
        /// Checkin workspace transaction but without a server transaction. Unlike OpCheckIn it does
        /// not update the workspace tree, clear merge data, unlock items or run triggers.
        /// Exceptions from the server call or the xlink lookup are returned in CiError after a
        /// logged rollback.
        /// </summary>
        public WkCheckInResult OpShelve(Codice.Client.Commands.CheckIn.CheckinOperationData ciData)
        {
            int previousTick = Environment.TickCount;

            // Only the changed tree is tested here; pending merge links alone do not produce a
            // shelve.
            if (ciData.ChangedTree == null)
                return new WkCheckInResult();

            CheckinSource ciSource = BuildCheckinSourceFromData(ciData);

            CheckInResult shResult = null;
            WkCheckInResult ciResult = new WkCheckInResult();

            TransactionManager.Get().CreateWorkspaceTransaction(
                ciData.WkInfo, LockingOperationType.Checkin);

            try
            {
                // The item handler comes from the repository's own server name, not from the
                // dedicated server that OpCheckIn resolves.
                IItemHandler itemHandler = CmConnection.Get().GetItemHandler(ciData.RepInfo.Server);

                shResult = itemHandler.CheckIn(
                    ciData.RepInfo.Id, -1,
                    ciData.ChangedTree, ciSource, 0);

                ciResult.CreatedChangesetId = shResult.CreatedChangesetId;
                ciResult.CreatedChangeset += shResult.CreatedChangesets;

                ciResult.NewXlinkTarget = GetNewXlinkTarget(ciData, shResult.CreatedChangesetId, itemHandler);

                TransactionManager.Get().CommitWorkspaceTransaction(ciData.WkInfo);

                mPerfLog.InfoFormat("OpShelve. Total time : {0} ms",
                                    Environment.TickCount - previousTick);
                return ciResult;
            }
            catch (Exception ex)
            {
                ciResult.CiError = ex;
                TryRollbackWorkspaceTransaction(ciData.WkInfo);

                return ciResult;
            }
        }

        /// <summary>
        /// Applies the given copied nodes through OpCopiedApplier inside a Copy transaction. An
        /// empty list returns before any transaction, and a null workspace is reported using the
        /// first node's name.
        /// </summary>
        public void OpCopy(
            WorkspaceInfo wkInfo,
            IList<WorkspaceTreeNode> copiedWkNodes)
        {
            CmAssert.AssertIsNotNull(copiedWkNodes);

            if (copiedWkNodes.Count == 0)
                return;

            CmAssert.CheckCmNull(wkInfo, "ISNOT_WK", copiedWkNodes[0].Name);

            TransactionManager.Get().CreateWorkspaceTransaction(
                wkInfo, LockingOperationType.Copy);

            try
            {
                OpCopiedApplier opCopiedApplier = new OpCopiedApplier(
                    wkInfo, WorkingBranchResolverProvider.GetWorkingBranchResolver(wkInfo));
                opCopiedApplier.Apply(copiedWkNodes);

                TransactionManager.Get().CommitWorkspaceTransaction(wkInfo);
            }
            catch
            {
                TransactionManager.Get().RollbackWorkspaceTransaction(wkInfo);
                throw;
            }
        }

        /// <summary>
        /// Prepares an item that is in a merge file conflict. It locks the conflict against both
        /// the source revision and the loaded revision, applies the node as copied, then checks it
        /// out with IgnoreFailed and no conditional locks. Failures from the checkout itself are
        /// already collected by CheckoutItem under IgnoreFailed; anything else is caught below.
        /// </summary>
        public WkCheckoutResult OpCheckoutMergeFileConflict(
            WorkspaceInfo wkInfo,
            MountPointWithPath mount,
            string wkPath,
            RevisionInfo srcRevInfo,
            HashSet<string> modifiableXlinkCache)
        {
            WkCheckoutResult result = new WkCheckoutResult();
            result.WkNodes = new List<WorkspaceTreeNode>();

            WorkspaceTreeOperations wkTreeOp =
                new WorkspaceTreeOperationsCache().Get(wkInfo);

            IWorkingBranchIdResolver coBrResolver =
                WorkingBranchResolverProvider.GetWorkingBranchResolver(wkInfo);

            TransactionManager.Get().CreateWorkspaceTransaction(
                wkInfo, LockingOperationType.Checkout);

            try
            {
                WorkspaceTree wkTree = WorkspaceTreeCache.GetWorkspaceTree(wkInfo);

                // The node's RevInfo is the workspace-side revision handed to LockFileConflict
                // together with srcRevInfo.
                WorkspaceTreeNode wkTreeRev = wkTree.GetWorkspaceTree(wkPath, false);

                string cmPath = WorkspacePath.ClientToCM(wkPath, wkInfo.ClientPath);

                ItemsLocker itemsLocker = new ItemsLocker(wkInfo);
                // The repository-relative path is used for locking, while the checkout below uses
                // the client path wkPath.
                itemsLocker.LockFileConflict(
                    wkInfo, mount, cmPath, srcRevInfo, wkTreeRev.RevInfo, modifiableXlinkCache);

                OpCopiedApplier opCopiedApplier = new OpCopiedApplier(wkTreeOp, coBrResolver);
                opCopiedApplier.Apply(new List<WorkspaceTreeNode>() { wkTreeRev });

                // The resolved-branch cache is turned on only after the copy has been applied,
                // right before CheckoutItem resolves the working branch.
                coBrResolver.EnableResolvedBranchCache();

                CheckoutItem(wkInfo, wkPath, OpCheckoutOptions.IgnoreFailed, result,
                    wkTreeOp, coBrResolver, null, modifiableXlinkCache);

                TransactionManager.Get().CommitWorkspaceTransaction(wkInfo);
            }
            catch (Exception e)
            {
                // Any failure after the transaction is created rolls back and is reported as a
                // skipped error for wkPath. Such failures are not thrown to the caller.
                TransactionManager.Get().RollbackWorkspaceTransaction(wkInfo);
                result.SkippedErrors.Add(new ItemError(wkPath, e));
            }

            return result;
        }

        /// <summary>
        /// Checks out paths inside one Checkout transaction. Paths are grouped by parent directory
        /// so siblings go through a single CheckoutChildrenOnWk call, while a group that is the
        /// workspace root goes through CheckoutItem. With IgnoreFailed or IgnoreFailedLocks, locks
        /// are tried up front and paths whose lock failed become skipped errors. Otherwise locks
        /// are taken after all checkouts unless SkipLock is set. On failure the transaction is
        /// rolled back and any conditional locks obtained are reverted.
        /// </summary>
        public WkCheckoutResult OpCheckout(
            WorkspaceInfo wkInfo, string[] paths, OpCheckoutOptions options)
        {
            CmAssert.AssertIsNotNull(wkInfo);
            CmAssert.AssertIsNotNull(paths);
            foreach (string path in paths)
                CmAssert.CheckForEmptyStringParam(path);

            WkCheckoutResult result = new WkCheckoutResult();
            result.WkNodes = new List<WorkspaceTreeNode>();

            // Every path is already validated above, so an empty array returns an empty result
            // without opening a transaction.
            if (paths.Length == 0)
                return result;

            WorkspaceTreeOperations wkTreeOp =
                new WorkspaceTreeOperationsCache().Get(wkInfo);

            IWorkingBranchIdResolver coBrResolver =
                WorkingBranchResolverProvider.GetWorkingBranchResolver(wkInfo);

            HashSet<string> modifiableXlinkCache = new HashSet<string>();

            ConditionalLockResult conditionalLockResult = null;

            TransactionManager.Get().CreateWorkspaceTransaction(
                wkInfo, LockingOperationType.Checkout);

            try
            {
                coBrResolver.EnableResolvedBranchCache();

                // Conditional locking is used when either ignore option is set, so one path's lock
                // failure is recorded against that path instead of aborting the others.
                bool withConditionalLock =
                    IsOptionEnabled(OpCheckoutOptions.IgnoreFailed, options) ||
                    IsOptionEnabled(OpCheckoutOptions.IgnoreFailedLocks, options);

                if (withConditionalLock)
                {
                    conditionalLockResult = ConditionalItemsLocker.TryToLock(wkInfo, paths);
                }

                // Example: {"/wk/a/x", "/wk/a/y", "/wk/b/z"} becomes {"/wk/a": {x, y}, "/wk/b":
                // {z}}; the workspace root "/wk" alone becomes {"/": {wk}}.
                Dictionary<string, HashSet<string>> inverseTree = ClassifyPathsByParent(paths);

                foreach (KeyValuePair<string, HashSet<string>> keyVal in inverseTree)
                {
                    // A single-child group whose combined path equals the workspace root is
                    // checked out through CheckoutItem with the workspace path, instead of through
                    // CheckoutChildrenOnWk on its parent.
                    if (keyVal.Value.Count == 1 && PathHelper.IsSamePath(
                            wkInfo.ClientPath, Path.Combine(keyVal.Key, keyVal.Value.First())))
                    {
                        CheckoutItem(wkInfo, wkInfo.ClientPath, options, result,
                            wkTreeOp, coBrResolver, conditionalLockResult,
                            modifiableXlinkCache);
                    }
                    else
                        CheckoutItems(keyVal.Key, keyVal.Value, options, result,
                            wkTreeOp, coBrResolver, conditionalLockResult,
                            modifiableXlinkCache);
                }

                // In the non-conditional mode locks are taken only after every checkout has run,
                // and a lock failure throws and rolls back the whole checkout.
                if (!withConditionalLock &&
                    !IsOptionEnabled(OpCheckoutOptions.SkipLock, options))
                {
                    LockCheckedOutItems(wkInfo, paths);
                }

                TransactionManager.Get().CommitWorkspaceTransaction(wkInfo);
            }
            catch
            {
                TransactionManager.Get().RollbackWorkspaceTransaction(wkInfo);

                // Locks obtained by ConditionalItemsLocker are reverted explicitly in addition to
                // the workspace rollback.
                if (conditionalLockResult != null)
                    ItemsLocker.RevertLocked(wkInfo.Id, conditionalLockResult.LockedItems);

                throw;
            }

            return result;
        }

        /// <summary>
        /// Checks out a single path. A path whose conditional lock failed is skipped with that lock
        /// error; otherwise the xlink check, branch resolution and CheckoutOnWk run. If
        /// CheckoutOnWk reports no change, the item counts as already checked out or private. If it
        /// reports a change, the refreshed node is added to WkNodes. With IgnoreFailed any
        /// exception becomes a skipped error; without it the exception propagates and the caller
        /// rolls back.
        /// </summary>
        void CheckoutItem(
            WorkspaceInfo wkInfo, string path, OpCheckoutOptions options,
            WkCheckoutResult coResult, WorkspaceTreeOperations wkTreeOp,
            IWorkingBranchIdResolver coBrResolver,
            ConditionalLockResult conditionalLockResult,
            HashSet<string> modifiableXlinkCache)
        {
            try
            {
                CmException lockException;
                if (conditionalLockResult != null &&
                    conditionalLockResult.FailedLocksPaths.TryGetValue(
                        path, out lockException))
                {
                    coResult.SkippedErrors.Add(new ItemError(path, lockException));
                    return;
                }

                if (!IsOptionEnabled(OpCheckoutOptions.SkipUnderModifiableXlinkCheck, options))
                {
                    wkTreeOp.CheckIsUnderModifiableXlink(
                        path, modifiableXlinkCache);
                }

                long brId = coBrResolver.GetWorkingBranchIdWithBranchExpansionByPath(path);

                // GetCheckoutBranchId replaces a resolver result of -1 with the branch of the
                // xlink node's loaded revision.
                bool hasChange = wkTreeOp.CheckoutOnWk(
                    path, GetCheckoutBranchId(wkInfo, brId, path));

                if (!hasChange)
                {
                    coResult.SkippedErrors.Add(new ItemError(path,
                        new CmException("ALREADY_CO_IN_WK_OR_PRIVATE", path)));
                    return;
                }

                coResult.WkNodes.Add(GetWkNode(wkInfo, path));
            }
            catch (Exception e)
            {
                if (!IsOptionEnabled(OpCheckoutOptions.IgnoreFailed, options))
                    throw;

                coResult.SkippedErrors.Add(new ItemError(path, e));
            }
        }

        /// <summary>
        /// Checks out the children of one parent in two passes. First, children whose conditional
        /// lock failed, or that fail the xlink check (tolerated only with IgnoreFailed), are
        /// recorded and removed from childrenNames. Then CheckoutChildrenOnWk runs once for the
        /// rest. Children it reports back as skipped get ALREADY_CO_IN_WK_OR_PRIVATE. childrenNames
        /// is changed in place, so the caller's grouping dictionary sees the reduced set.
        /// </summary>
        void CheckoutItems(
            string parentPath, HashSet<string> childrenNames, OpCheckoutOptions options,
            WkCheckoutResult coResult, WorkspaceTreeOperations wkTreeOp,
            IWorkingBranchIdResolver coBrResolver,
            ConditionalLockResult conditionalLockResult,
            HashSet<string> modifiableXlinkCache)
        {
            List<string> skippedItems = null;

            foreach (string childName in childrenNames)
            {
                string childPath = Path.Combine(parentPath, childName);

                try
                {
                    CmException lockException;
                    if (conditionalLockResult != null &&
                        conditionalLockResult.FailedLocksPaths.TryGetValue(
                            childPath, out lockException))
                    {
                        coResult.SkippedErrors.Add(new ItemError(childPath, lockException));

                        if (skippedItems == null)
                            skippedItems = new List<string>();
                        skippedItems.Add(childName);
                        continue;
                    }

                    if (!IsOptionEnabled(OpCheckoutOptions.SkipUnderModifiableXlinkCheck, options))
                        wkTreeOp.CheckIsUnderModifiableXlink(
                            childPath, modifiableXlinkCache);
                }
                catch (Exception e)
                {
                    if (!IsOptionEnabled(OpCheckoutOptions.IgnoreFailed, options))
                        throw;

                    // With IgnoreFailed, an xlink check failure is recorded and the child is
                    // removed from the set passed to CheckoutChildrenOnWk.
                    coResult.SkippedErrors.Add(new ItemError(childPath, e));

                    if (skippedItems == null)
                        skippedItems = new List<string>();
                    skippedItems.Add(childName);
                }
            }

            // Removal waits until the loop has finished because a HashSet cannot be modified while
            // it is being enumerated.
            if (skippedItems != null)
            {
                foreach (string skippedItem in skippedItems)
                    childrenNames.Remove(skippedItem);
            }

            // skippedItems is reused as the out parameter; the names it held before have already
            // been removed from childrenNames.
            List<WorkspaceTreeNode> checkedout =
                wkTreeOp.CheckoutChildrenOnWk(
                    parentPath, childrenNames, coBrResolver, out skippedItems);

            // Exceptions thrown by CheckoutChildrenOnWk itself are not caught in this method, so
            // they propagate whatever the IgnoreFailed option says.
            foreach (string childName in skippedItems)
            {
                string path = Path.Combine(parentPath, childName);
                coResult.SkippedErrors.Add(new ItemError(path, new CmException(
                    "ALREADY_CO_IN_WK_OR_PRIVATE", path)));
            }

            coResult.WkNodes.AddRange(checkedout);
        }

        /// <summary>
        /// Returns the resolved branch id unless it is -1. For -1 it reads the node at the path
        /// under the reader lock. Unless that node is a read-only xlink, CheckCheckoutBranchId
        /// validates -1 first. The value returned is the branch id of the xlink node's loaded
        /// revision.
        /// </summary>
        long GetCheckoutBranchId(WorkspaceInfo wkInfo, long coBrId, string path)
        {
            if (coBrId != -1)
                return coBrId;

            WorkspaceTree wkTree =
                WorkspaceTreeCache.GetWorkspaceTree(wkInfo);

            wkTree.AcquireReaderLock();

            try
            {
                XlinkWorkspaceTreeNode xlinkNode =
                    wkTree.UnsafeGetInternalNode(path) as XlinkWorkspaceTreeNode;

                if (xlinkNode == null || xlinkNode.Xlink.Writable)
                    CheckoutBranchChecker.CheckCheckoutBranchId(coBrId);

                return xlinkNode.RevInfo.BranchId;
            }
            finally
            {
                wkTree.ReleaseReaderLock();
            }
        }

        /// <summary>
        /// Rebases a checked-out item onto rebasedRevision inside a Rebase transaction, passing the
        /// working branch resolved with expansion for the item's own path.
        /// </summary>
        public void OpRebaseCheckedOutItem(
            WorkspaceInfo wkInfo,
            RevisionInfo rebasedRevision,
            string wkPath)
        {
            CmAssert.CheckForEmptyStringParam(wkPath);

            WorkspaceTreeOperations wkTreeOp =
                new WorkspaceTreeOperationsCache().Get(wkInfo);

            TransactionManager.Get().CreateWorkspaceTransaction(
                wkInfo, LockingOperationType.Rebase);

            try
            {
                wkTreeOp.RebaseCheckedOutItemOnWk(wkPath, rebasedRevision,
                    WorkingBranchResolverProvider.GetWorkingBranchResolver(wkInfo)
                        .GetWorkingBranchIdWithBranchExpansionByPath(wkPath));

                TransactionManager.Get().CommitWorkspaceTransaction(wkInfo);
            }
            catch
            {
                TransactionManager.Get().RollbackWorkspaceTransaction(wkInfo);
                throw;
            }
        }

        /// <summary>
        /// Like the lock and unlock helpers below, this runs outside any workspace transaction and
        /// passes the paths straight to the locker after the null check.
        /// </summary>
        public void LockNonCheckedOutItems(
            WorkspaceInfo wkInfo,
            List<string> paths)
        {
            CmAssert.AssertForNullParams(paths);

            ItemsLocker itemsLocker = new ItemsLocker(wkInfo);
            itemsLocker.LockNonCheckedOutItems(paths.ToArray());
        }

        public void LockCopiedItems(
            WorkspaceInfo wkInfo,
            IList<string> paths,
            IList<RevisionInfo> revInfos)
        {
            CmAssert.AssertForNullParams(paths, revInfos);

            ItemsLocker itemsLocker = new ItemsLocker(wkInfo);
            itemsLocker.LockCopiedItems(paths, revInfos);
        }

        /// <summary>
        /// Tries to lock copied nodes without throwing for lock failures. Each failed path and its
        /// exception is appended to errors, and failedNodes receives every node whose Name matches
        /// a failed path, or null when all locks succeeded. Since several nodes may share a path,
        /// all of them are returned; errors is written only when at least one lock fails.
        /// </summary>
        public void TryLockCopiedItems(
            WorkspaceInfo wkInfo,
            List<WorkspaceTreeNode> wkNodes,
            List<ItemError> errors,
            out List<WorkspaceTreeNode> failedNodes)
        {
            CmAssert.AssertForNullParams(wkNodes);

            ConditionalLockResult lockResult =
                ConditionalItemsLocker.TryToLockCopiedItems(wkInfo, wkNodes);

            if (lockResult.FailedLocksPaths.Count == 0)
            {
                failedNodes = null;
                return;
            }

            // Some nodes may have the same path. We can't use a Dictionary<string, WorkspaceTreeNode>
            // because we'll get an exception on duplicates, and we can't use ToDictionary() because
            // mono 2.0 doesn't support it :(

            HashSet<string> failedPaths = new HashSet<string>(lockResult.FailedLocksPaths.Count);

            foreach (KeyValuePair<string, CmException> failedLock in lockResult.FailedLocksPaths)
            {
                failedPaths.Add(failedLock.Key);
                errors.Add(new ItemError(failedLock.Key, failedLock.Value));
            }

            failedNodes = new List<WorkspaceTreeNode>(lockResult.FailedLocksPaths.Count);

            // Membership is tested by path, so two nodes named "/wk/a.txt" are both returned when
            // that path's lock failed.
            foreach (WorkspaceTreeNode wkNode in wkNodes)
                if (failedPaths.Contains(wkNode.Name))
                    failedNodes.Add(wkNode);
        }

        public void UnLockItems(
            WorkspaceInfo wkInfo,
            IList<string> paths,
            IList<RevisionInfo> revInfos)
        {
            CmAssert.AssertForNullParams(paths, revInfos);

            EditLocks editLocks = new EditLocks(wkInfo);
            editLocks.UnlockItems(paths, revInfos);
        }

        public void UnLockMountItems(
            WorkspaceInfo wkInfo,
            MountPointWithPath mount,
            IList<string> paths,
            IList<RevisionInfo> revInfos)
        {
            CmAssert.AssertForNullParams(mount, paths, revInfos);

            EditLocks editLocks = new EditLocks(wkInfo);
            editLocks.UnlockMountItems(mount, paths, revInfos);
        }

        /// <summary>
        /// Sets file-system protection for each path inside a Merge-type transaction. fsProtections
        /// is read by the same index as paths, so it needs at least as many entries. Any failure
        /// rolls back every protection set earlier in the loop.
        /// </summary>
        public void OpSetItemFsProtection(
            WorkspaceInfo wkInfo,
            IList<string> paths,
            IList<int> fsProtections)
        {
            CmAssert.AssertIsNotNull(paths);

            if (paths.Count == 0)
                return;

            foreach (string path in paths)
                CmAssert.CheckForEmptyStringParam(path);

            TransactionManager.Get().CreateWorkspaceTransaction(
                wkInfo, LockingOperationType.Merge);

            try
            {
                WorkspaceTreeOperations wkTreeOp =
                    new WorkspaceTreeOperations(wkInfo);

                for (int i = 0; i < paths.Count; i++)
                    wkTreeOp.SetItemFSProtectionOnWk(paths[i], fsProtections[i]);

                TransactionManager.Get().CommitWorkspaceTransaction(wkInfo);
            }
            catch
            {
                TransactionManager.Get().RollbackWorkspaceTransaction(wkInfo);
                throw;
            }
        }

        /// <summary>
        /// Loads each node into the workspace tree inside one Update transaction; an empty list
        /// still opens and commits the transaction, and a failure on any node rolls back all of
        /// them.
        /// </summary>
        public void OpLoadItems(
            WorkspaceInfo wkInfo,
            IList<WorkspaceTreeNode> loadedNodes)
        {
            CmAssert.AssertIsNotNull(wkInfo);

            TransactionManager.Get().CreateWorkspaceTransaction(
                wkInfo, LockingOperationType.Update);

            try
            {
                WorkspaceTreeOperations wkTreeOp =
                    new WorkspaceTreeOperations(wkInfo);

                foreach (WorkspaceTreeNode loadedNode in loadedNodes)
                {
                    wkTreeOp.LoadOnWk(loadedNode);
                }

                TransactionManager.Get().CommitWorkspaceTransaction(wkInfo);
            }
            catch
            {
                TransactionManager.Get().RollbackWorkspaceTransaction(wkInfo);
                throw;
            }
        }

        /// <summary>
        /// Unloads one path in a WorkspaceTree transaction; the path must be non-empty and the
        /// workspace non-null, reported with ISNOT_WK.
        /// </summary>
        public void OpUnloadItem(
            WorkspaceInfo wkInfo, string path)
        {
            CmAssert.AssertIsNotNull(path);
            CmAssert.CheckForEmptyStringParam(path);
            CmAssert.CheckCmNull(wkInfo, "ISNOT_WK", path);

            TransactionManager.Get().CreateWorkspaceTransaction(
                wkInfo, LockingOperationType.WorkspaceTree);

            try
            {
                WorkspaceTreeOperationsCache wkTreeCache =
                    new WorkspaceTreeOperationsCache();

                WorkspaceTreeOperations wkTreeOp =
                    wkTreeCache.Get(wkInfo);

                wkTreeOp.UnloadOnWk(path);

                TransactionManager.Get().CommitWorkspaceTransaction(wkInfo);
            }
            catch
            {
                TransactionManager.Get().RollbackWorkspaceTransaction(wkInfo);
                throw;
            }
        }

        /// <summary>
        /// Moves an item in the workspace tree without creating changes; both paths are validated,
        /// and the workspace null check reports the source path.
        /// </summary>
        public void OpMoveWithoutCreatingChanges(
            WorkspaceInfo wkInfo,
            string srcpath,
            string dstpath)
        {
            CmAssert.AssertIsNotNull(srcpath);
            CmAssert.AssertIsNotNull(dstpath);
            CmAssert.CheckForEmptyStringParam(srcpath);
            CmAssert.CheckForEmptyStringParam(dstpath);
            CmAssert.CheckCmNull(wkInfo, "ISNOT_WK", srcpath);

            TransactionManager.Get().CreateWorkspaceTransaction(
                wkInfo, LockingOperationType.WorkspaceTree);

            try
            {
                WorkspaceTreeOperationsCache wkTreeCache =
                    new WorkspaceTreeOperationsCache();

                WorkspaceTreeOperations wkTreeOp =
                    wkTreeCache.Get(wkInfo);

                wkTreeOp.MoveWithoutCreatingChangesOnWk(
                    srcpath, dstpath);

                TransactionManager.Get().CommitWorkspaceTransaction(wkInfo);
            }
            catch
            {
                TransactionManager.Get().RollbackWorkspaceTransaction(wkInfo);
                throw;
            }
        }

        /// <summary>
        /// Checks out wkRev at path on brId, passing its current revision info, unless that
        /// revision is already checked out; the callers use it for parent directories before
        /// adding, removing or moving children.
        /// </summary>
        void DoCheckout(
            WorkspaceTreeOperations wkTreeOp,
            WorkspaceTreeNode wkRev,
            long brId,
            string path)
        {
            if (wkRev.RevInfo.CheckedOut)
                return;

            // itemCoBrId == -1 => don't care about branch to attach checkin
            wkTreeOp.CheckoutOnWk(path, brId, wkRev.RevInfo);
        }

        /// <summary>
        /// Records a structure change for the repository path; unlike most operations here it opens
        /// no workspace transaction.
        /// </summary>
        public void OpGenerateStructureChange(
            WorkspaceInfo wkInfo, string cmPath)
        {
            WorkspaceTreeOperations wkTreeOp =
                new WorkspaceTreeOperations(wkInfo);

            wkTreeOp.GenerateStructureChange(cmPath);
        }

        /// <summary>
        /// Clears recorded structure changes; like OpGenerateStructureChange it runs without a
        /// workspace transaction.
        /// </summary>
        public void OpCleanStructureChanges(WorkspaceInfo wkInfo)
        {
            WorkspaceTreeOperations wkTreeOp =
                new WorkspaceTreeOperations(wkInfo);

            wkTreeOp.CleanStructureChanges();
        }

        /// <summary>
        /// Clears all stored merge data of the workspace, but only when the workspace has no
        /// pending changes; with changes it returns and leaves every store untouched. Conflict
        /// markers are cleared after the merges to checkin, merge progress and merge changes, and
        /// incoming-changes progress comes last.
        /// </summary>
        public void OpCleanMergeLinks(WorkspaceInfo wkInfo)
        {
            WorkspaceTreeOperations wkTreeOp = new WorkspaceTreeOperations(wkInfo);

            if (wkTreeOp.HasChanges())
                return;

            MergesToCheckinDataStore.CleanAll(wkInfo);
            MergeProgressDataStore.CleanAll(wkInfo);
            MergesChangesDataStore.CleanAll(wkInfo);
            ConflictMarkersDataStore.CleanAll(wkInfo);

            // We can delete the incoming changes cache info when
            // we've cleaned *all* the merges and incoming changes
            // after a successful checkin or failed undo.
            StoreIncomingChanges.Progress.CleanAll(wkInfo);
        }

        /// <summary>
        /// Removes only the listed merges of each mount from the merges-to-checkin, progress and
        /// merge-changes stores. It then wipes every conflict marker of each mount in the
        /// dictionary, not just those tied to the listed merges.
        /// </summary>
        public void OpCleanMerges(
            WorkspaceInfo wkInfo,
            Dictionary<MountPointId, List<PendingMergeLink>> merges)
        {
            MergesToCheckinDataStore.CleanMerges(wkInfo, merges);
            MergeProgressDataStore.CleanMerges(wkInfo, merges);
            MergesChangesDataStore.CleanMerges(wkInfo, merges);

            // Note that this is intentionally kept after the cleaning of the merges to checkin and the merges changes
            foreach (MountPointId mountId in merges.Keys)
                ConflictMarkersDataStore.CleanMount(wkInfo, mountId);
        }

        /// <summary>
        /// Asks the server to calculate a merge that takes the mount's workspace changes into
        /// account. Client writable-xlink conflicts in PreviousSolvedConflicts are swapped for
        /// their common form before the call. Afterwards the caller's array is put back and
        /// writable-xlink conflicts in the result are converted to client form.
        /// </summary>
        public MergeResult OpFindMergeFromToWorkspace(
            WorkspaceInfo wkInfo,
            MergeSource mergeSource,
            ChangedNode mountChangedTree)
        {
            IItemHandler itemHandler = CmConnection.Get().GetItemHandler(mergeSource.repInfo.Server);

            MergeConflictArray resolvedConflicts = CleanClientConflictsInfo(mergeSource);

            // The workspace changes are stored in the merge source itself and stay there after the
            // call returns.
            mergeSource.wkChanges = mountChangedTree;
            MergeResult result = itemHandler.CalculateMerge(mergeSource);
            // Logs the managed heap size right after the calculation at debug level, without
            // forcing a collection.
            mMergeLog.DebugFormat(
                "Calculate Merge - GetTotalMemory {0}",
                GC.GetTotalMemory(false));

            RestoreClientConflictsInfo(mergeSource, result, resolvedConflicts);

            return result;
        }

        /// <summary>
        /// Merges straight into the destination on the dedicated server, then runs the
        /// after-checkin trigger for that server using the transaction id now in the call context.
        /// Trigger messages go into a new WkTriggerResult that is not returned. Solved-conflict
        /// conversion happens as in OpFindMergeFromToWorkspace.
        /// </summary>
        public MergeToResult OpMergeTo(MergeSource mergeSource, string comment)
        {
            string checkinServer = CmConnection.Get().GetDedicatedServer(mergeSource.repInfo.Server);

            IItemHandler itemHandler = CmConnection.Get().GetItemHandler(checkinServer);

            MergeConflictArray resolvedConflicts = CleanClientConflictsInfo(mergeSource);

            MergeToResult mergeToResult;

            try
            {
                mergeToResult = itemHandler.MergeTo(mergeSource, comment, Guid.Empty);
            }
            catch (CmException ex)
            {
                // An UNEXPECTED_ERROR while the solved conflicts include a file conflict is
                // reported as CANNOT_MERGETO_WITH_CONFLICTS; every other CmException is rethrown.
                if (!IsNotSupportedMergeToError(ex.KeyMessage, mergeSource.PreviousSolvedConflicts))
                    throw ex;

                throw new CmClientException("CANNOT_MERGETO_WITH_CONFLICTS");
            }

            Guid serverTr = CmCallContext.Current.GetCurrentTransaction();

            List<string> afterTriggerServers = new List<string>();

            afterTriggerServers.Add(checkinServer);

            ExecuteAfterCheckinTrigger(serverTr, afterTriggerServers, new WkTriggerResult());

            RestoreClientConflictsInfo(mergeSource, mergeToResult.MergeResult, resolvedConflicts);

            return mergeToResult;
        }

        /// <summary>
        /// Removes paths inside a WorkspaceTree transaction. Paths are validated and, on
        /// case-insensitive file systems, normalized unless SkipValidatePaths is set. For each
        /// parent group, the parent is checked out on its working branch and the children are
        /// removed. Edit locks of checked-out items among the removed paths are gathered before any
        /// removal and released once all groups are done, still inside the transaction.
        /// </summary>
        public void OpRemove(
            WorkspaceInfo wkInfo,
            string[] paths,
            OpRemoveOptions options)
        {
            // An empty array returns before any transaction is opened or any resolver is built.
            if (paths.Length == 0)
                return;

            IWorkingBranchIdResolver coBrResolver =
                WorkingBranchResolverProvider.GetWorkingBranchResolver(wkInfo);

            TransactionManager.Get().CreateWorkspaceTransaction(
                wkInfo, LockingOperationType.WorkspaceTree);

            try
            {
                WorkspaceTreeNodeCache wkTreeNodeCache =
                    new WorkspaceTreeNodeCache();

                coBrResolver.EnableResolvedBranchCache();

                // if we're removing an already removed node previously don't validate paths
                if (!IsOptionEnabled(OpRemoveOptions.SkipValidatePaths, options))
                    paths = ValidatePathsToRemove(wkInfo, paths, wkTreeNodeCache);

                Dictionary<string, HashSet<string>> inverseTree =
                    ClassifyPathsByParent(paths);

                WorkspaceTreeOperations wkTreeOp =
                    new WorkspaceTreeOperations(wkInfo);

                HashSet<string> modifiableXlinkCache = new HashSet<string>();

                // Paths are converted to repository-relative form to find checked-out items in the
                // current changes tree before removal alters it.
                List<TreeChangedNode> serverCheckouts =
                    LockedCandidatesSearcher.GetCheckedOutItemsFromCmPaths(
                        paths.Select(p => WorkspacePath.ClientToCM(p, wkInfo.ClientPath)).ToList(),
                        wkTreeOp.GetCurrentChangesTree());

                LockItemList lockItems = LockItemList.Build(
                    wkInfo, serverCheckouts);
                var branches = EditLocks.GetBranchesForLockItemList(
                    wkInfo, lockItems);

                foreach (KeyValuePair<string, HashSet<string>> keyVal in inverseTree)
                {
                    string parentPath = keyVal.Key;

                    // Only the first child of each group is checked against modifiable xlinks; its
                    // siblings share the same parent directory.
                    if (!IsOptionEnabled(OpRemoveOptions.SkipUnderModifiableXlinkCheck, options))
                    {
                        string firstChildPath = Path.Combine(parentPath, keyVal.Value.First());
                        wkTreeOp.CheckIsUnderModifiableXlink(
                            firstChildPath, modifiableXlinkCache);
                    }

                    WorkspaceTreeNode wkTreeRev =
                        WorkspaceTreeCache.GetWorkspaceTree(wkInfo)
                            .GetLoadedRevisionForItemWithNodeCache(
                                parentPath, wkTreeNodeCache);

                    CmAssert.CheckCmNull(
                        wkTreeRev, "CANT_LOCATE_REVISION_FOR_ITEM", parentPath);

                    // The branch is resolved for the parent directory, which DoCheckout checks out
                    // before RemoveChildrenOnWk changes its contents.
                    long coBrId =
                        coBrResolver.GetWorkingBranchIdWithBranchExpansionByPath(parentPath);

                    CheckoutBranchChecker.CheckCheckoutBranchId(coBrId);

                    DoCheckout(wkTreeOp, wkTreeRev, coBrId, parentPath);

                    wkTreeOp.RemoveChildrenOnWk(keyVal.Key, keyVal.Value);
                }

                EditLocks.UnlockItems(wkInfo, lockItems, branches);

                TransactionManager.Get().CommitWorkspaceTransaction(wkInfo);
            }
            catch
            {
                TransactionManager.Get().RollbackWorkspaceTransaction(wkInfo);
                throw;
            }
        }

        /// <summary>
        /// Requires every path to have a loaded node with revision info. On case-insensitive file
        /// systems each entry is replaced with the node's Name. For example, "/wk/SRC/a.cs" is then
        /// grouped and removed as the stored "/wk/src/a.cs". The caller's array is changed in place
        /// and returned.
        /// </summary>
        string[] ValidatePathsToRemove(
            WorkspaceInfo wkInfo,
            string[] paths,
            WorkspaceTreeNodeCache cache)
        {
            // paths[0] is only used for the message; OpRemove has already returned for an empty
            // array.
            CmAssert.CheckCmNull(wkInfo, "ISNOT_WK", paths[0]);

            for (int i = 0; i < paths.Length; i++)
            {
                CmAssert.CheckForEmptyStringParam(paths[i]);

                WorkspaceTreeNode wkTreeRev =
                    WorkspaceTreeCache.GetWorkspaceTree(wkInfo)
                        .GetLoadedRevisionForItemWithNodeCache(paths[i], cache);
                CmAssert.CheckCmNull(
                    wkTreeRev, "CANT_LOCATE_REVISION_FOR_ITEM", paths[i]);
                CmAssert.CheckCmNull(
                    wkTreeRev.RevInfo, "CANT_LOCATE_REVISION_FOR_ITEM", paths[i]);

                if (!PathHelper.IsCaseInsensitiveFs())
                    continue;

                paths[i] = wkTreeRev.Name;
            }

            return paths;
        }

        /// <summary>
        /// Groups paths by Path.GetDirectoryName, keeping each file name in a set for its parent. A
        /// root such as "C:\" has a null directory and is stored whole under the empty-string key.
        /// The outer dictionary uses the default ordinal comparison, so parents that differ only in
        /// case form separate groups.
        /// </summary>
        static Dictionary<string, HashSet<string>> ClassifyPathsByParent(IEnumerable<string> paths)
        {
            var result = new Dictionary<string, HashSet<string>>();

            foreach (string path in paths)
            {
                string parentPath =
                    Path.GetDirectoryName(path);
                string childName =
                    Path.GetFileName(path);

                if (parentPath == null && path != null)
                {
                    parentPath = string.Empty;
                    childName = path;
                }

                HashSet<string> childs;
                if (!result.TryGetValue(parentPath, out childs))
                {
                    // e.g. str.Contains("I") evaluates to true with InvariantCultureIgnoreCase on macOS
                    childs = new HashSet<string>(PathHelper.GetPathComparer());
                    result.Add(parentPath, childs);
                }

                // A name already in the set is not added again, so duplicate paths in the input
                // reach the workspace operations once.
                childs.Add(childName);
            }

            return result;
        }

        /// <summary>
        /// Moves an item within one mount. Xlinks cannot be moved, and both parent directories must
        /// be loaded and on the same mount. Both parents are checked out on the branch resolved for
        /// the source parent, then MoveOnWk runs. No workspace transaction is opened by this
        /// method.
        /// </summary>
        public void OpMove(WorkspaceInfo wkInfo, string srcpath, string dstpath, OpMoveOptions options)
        {
            CmAssert.CheckCmNull(wkInfo, "ISNOT_WK", srcpath);

            WorkspaceTree wkTree =
                WorkspaceTreeCache.GetWorkspaceTree(wkInfo);

            WorkspaceTreeNode srcWkRev = wkTree.GetLoadedRevisionForItem(srcpath);
            CmAssert.CheckCmNull(srcWkRev, "CANT_LOCATE_REVISION_FOR_ITEM", srcpath);

            if (IsXlink(wkTree, srcpath))
            {
                throw new NotImplementedException("Xlinks cannot be moved");
            }

            if (PathHelper.IsCaseInsensitiveFs())
            {
                // Remove, the sources may be different due to case changes
                srcpath = srcWkRev.Name;
            }

            string srcname;
            string srcparent = WorkspacePath.GetWorkspaceItemDirectory(
                srcpath, wkInfo.ClientPath, out srcname);

            string dstname;
            string dstparent = WorkspacePath.GetWorkspaceItemDirectory(
                dstpath, wkInfo.ClientPath, out dstname);

            WorkspaceTreeNode srcWkParentItem =
                wkTree.GetLoadedRevisionForItem(srcparent);

            WorkspaceTreeNode dstWkParentItem =
                wkTree.GetLoadedRevisionForItem(dstparent);

            CmAssert.CheckCmNull(
                srcWkParentItem, "CANT_LOCATE_REVISION_FOR_ITEM", srcparent);
            CmAssert.CheckCmNull(
                dstWkParentItem, "CANT_LOCATE_REVISION_FOR_ITEM", dstparent);

            MountPointWithPath srcMount =
                wkTree.GetMountPointFromCmPath(
                    WorkspacePath.ClientToCM(srcparent, wkInfo.ClientPath));

            MountPointWithPath dstMount =
                wkTree.GetMountPointFromCmPath(
                    WorkspacePath.ClientToCM(dstparent, wkInfo.ClientPath));

            // Example: moving from the workspace root into a directory under an xlink resolves to
            // two mount points and is rejected before anything is checked out.
            if (!srcMount.Equals(dstMount))
            {
                throw new CmClientException(
                    "BOTH_DIRECTORIES_MUST_BE_ON_SAME_MOUNT_TO_MOVE", srcpath, dstpath);
            }

            WorkspaceTreeOperations wkTreeOp =
                new WorkspaceTreeOperations(wkInfo);

            HashSet<string> modifiableXlinkCache = new HashSet<string>();

            if (!IsOptionEnabled(OpMoveOptions.SkipUnderModifiableXlinkCheck, options))
            {
                wkTreeOp.CheckIsUnderModifiableXlink(
                    srcparent, modifiableXlinkCache);
            }

            long coBrId = WorkingBranchResolverProvider
                .GetWorkingBranchResolver(wkInfo)
                    .GetWorkingBranchIdWithBranchExpansionByPath(srcparent);

            CheckoutBranchChecker.CheckCheckoutBranchId(coBrId);

            // The source and destination parents are both checked out with the branch resolved for
            // the source parent.
            DoCheckout(wkTreeOp, srcWkParentItem, coBrId, srcparent);
            DoCheckout(wkTreeOp, dstWkParentItem, coBrId, dstparent);

            wkTreeOp.MoveOnWk(srcpath, dstpath);
        }

        /// <summary>
        /// Reads the internal node under the reader lock and reports whether it is an xlink node;
        /// the lock is released in finally even if the lookup throws.
        /// </summary>
        bool IsXlink(WorkspaceTree wkTree, string path)
        {
            wkTree.AcquireReaderLock();

            try
            {
                WorkspaceTreeNode wkNode = wkTree.UnsafeGetInternalNode(path);
                return XlinkWorkspaceTreeNode.IsXlinkWkNode(wkNode);
            }
            finally
            {
                wkTree.ReleaseReaderLock();
            }
        }

        /// <summary>
        /// Changes the revision type of the item at a client path. Afterwards it clears every
        /// cached workspace tree and the revision-info cache of the item's repository. wkTreeRev is
        /// non-null when the caches are cleared, because DoChangeRevisionType throws for a null
        /// node. The mount/item-id overload below does not clear these caches.
        /// </summary>
        public void OpChangeRevisionType(
            WorkspaceInfo wkInfo,
            string path,
            EnumRevisionType revType)
        {
            WorkspaceTree wkTree =
                WorkspaceTreeCache.GetWorkspaceTree(wkInfo);

            WorkspaceTreeNode wkTreeRev =
                wkTree.GetLoadedRevisionForItem(path);

            DoChangeRevisionType(wkInfo, wkTreeRev, path, revType);

            WorkspaceTreeCache.CleanTrees();
            TreeRevisionInfoCacheFactory.ClearRepository(wkTreeRev.RepSpec);
        }

        /// <summary>
        /// Finds the node by mount and item id and uses its Name as the path given to
        /// DoChangeRevisionType.
        /// </summary>
        public void OpChangeRevisionType(
            WorkspaceInfo wkInfo,
            MountPointWithPath mount,
            long itemId,
            EnumRevisionType revType)
        {
            WorkspaceTree wkTree =
                WorkspaceTreeCache.GetWorkspaceTree(wkInfo);

            WorkspaceTreeNode wkTreeRev =
                wkTree.GetLoadedRevisionForItem(mount, itemId);

            DoChangeRevisionType(wkInfo, wkTreeRev, wkTreeRev.Name, revType);
        }

        /// <summary>
        /// Rejects directory as the new type, an item with no loaded node (a private item) and a
        /// node that is itself a directory. Inside a WorkspaceTree transaction it updates the
        /// server when needed, then the workspace node; any failure rolls back the workspace
        /// transaction.
        /// </summary>
        void DoChangeRevisionType(
            WorkspaceInfo wkInfo,
            WorkspaceTreeNode wkTreeRev,
            string path,
            EnumRevisionType revType)
        {
            if (revType == EnumRevisionType.enDirectory)
            {
                throw new CmException("CANT_SET_DIR_TYPE");
            }

            if (wkTreeRev == null)
            {
                throw new CmException("CMD_ERROR_PRIVATE_ITEM", path);
            }

            if (wkTreeRev.RevInfo.Type == EnumRevisionType.enDirectory)
            {
                throw new CmException("ISNOT_FILE", path);
            }

            WorkspaceTreeOperations wkTreeOp =
                new WorkspaceTreeOperations(wkInfo);

            TransactionManager.Get().CreateWorkspaceTransaction(
                wkInfo, LockingOperationType.WorkspaceTree);

            try
            {
                // The server call is skipped only when the revision is checked out and its
                // ParentId is -1; in that case only the workspace node changes.
                if (!wkTreeRev.RevInfo.CheckedOut ||
                    wkTreeRev.RevInfo.ParentId != -1)
                {
                    IItemHandler itemHandler = CmConnection.Get().GetItemHandler(wkTreeRev.RepSpec.Server);

                    itemHandler.ChangeRevisionType(
                        wkTreeRev.RevInfo.RepId, wkTreeRev.RevInfo.ItemId, revType);
                }

                wkTreeOp.ChangeRevisionTypeOnWk(path, revType);

                TransactionManager.Get().CommitWorkspaceTransaction(wkInfo);
            }
            catch
            {
                TransactionManager.Get().RollbackWorkspaceTransaction(wkInfo);
                throw;
            }
        }

        /// <summary>
        /// Maps the pending merge links of the mount to their source changeset ids, keeping the
        /// order the store returns them in.
        /// </summary>
        public long[] GetPendingCsetsMergedToCheckin(
            WorkspaceInfo wkInfo, MountPoint mount)
        {
            PendingMergeLink[] pendingMerges = GetPendingMergesToCheckin(wkInfo, mount);

            long[] result = new long[pendingMerges.Length];

            for (int i = 0; i < pendingMerges.Length; i++)
            {
                result[i] = pendingMerges[i].SourceChangesetId;
            }

            return result;
        }

        public PendingMergeLink[] GetPendingMergesToCheckin(WorkspaceInfo wkInfo, MountPoint mount)
        {
            // A null list from the store becomes an empty array, so callers can index the result
            // without a null check.
            List<PendingMergeLink> pendingMerges = MergeDataStoreFactory.BuildMergesToCheckinStorer().GetMerges(wkInfo, mount);

            return pendingMerges == null ? new PendingMergeLink[0] : pendingMerges.ToArray();
        }

        public IDictionary<MountPoint, IList<PendingMergeLink>> GetPendingMergesToCheckin(WorkspaceInfo wkInfo)
        {
            return MergesToCheckinDataStore.GetMerges(wkInfo);
        }

        public IDictionary<MountPoint, PendingMergeLink> GetInProgressMergeLinks(WorkspaceInfo wkInfo)
        {
            return MergeDataStoreFactory.BuildMergeProgressStorer().GetInProgressMergeLinks(wkInfo);
        }

        public PendingMergeLink GetInProgressMergeLink(WorkspaceInfo wkInfo, MountPoint mount)
        {
            return MergeDataStoreFactory.BuildMergeProgressStorer().GetInProgressMergeLink(wkInfo, mount);
        }

        public bool IsIncomingChangesInProgress(WorkspaceInfo wkInfo)
        {
            return StoreIncomingChanges.Progress.IsInProgress(wkInfo);
        }

        /// <summary>
        /// True only when some stored entry has at least one merge change; a null or empty list, or
        /// entries whose MergeChanges are null or empty, give false.
        /// </summary>
        public static bool HasWorkspaceMergeChanges(WorkspaceInfo wkInfo)
        {
            var mergeChangesInfoList = MergesChangesDataStore.ReadMergeChangesInfoList(wkInfo);
            if (mergeChangesInfoList == null || mergeChangesInfoList.Count == 0)
                return false;
            foreach (var mergeChangesInfo in mergeChangesInfoList)
                if (mergeChangesInfo.MergeChanges != null &&
                    mergeChangesInfo.MergeChanges.Count > 0)
                    return true;
            return false;
        }

        /// <summary>
        /// Starts from the merges-to-checkin dictionary and appends each mount's in-progress link
        /// to that mount's list, creating a list for mounts that had none. Example: mount M with
        /// [L1, L2] and in-progress L3 gives [L1, L2, L3]; mount N with only in-progress L4 gives
        /// [L4].
        /// </summary>
        public IDictionary<MountPoint, IList<PendingMergeLink>> GetAllPendingMergeLinks(WorkspaceInfo wkInfo)
        {
            IDictionary<MountPoint, IList<PendingMergeLink>> result =
                GetPendingMergesToCheckin(wkInfo);

            IDictionary<MountPoint, PendingMergeLink> inProgressLinks =
                GetInProgressMergeLinks(wkInfo);

            foreach (MountPoint mountPoint in inProgressLinks.Keys)
            {
                PendingMergeLink inProgressLink;
                if (!inProgressLinks.TryGetValue(mountPoint, out inProgressLink))
                    continue;

                IList<PendingMergeLink> links;
                if (!result.TryGetValue(mountPoint, out links))
                {
                    links = new List<PendingMergeLink>();
                    result.Add(mountPoint, links);
                }

                links.Add(inProgressLink);
            }

            return result;
        }

        /// <summary>
        /// Per-mount variant: the pending merges to checkin come first, followed by the in-progress
        /// link when one exists.
        /// </summary>
        public List<PendingMergeLink> GetAllPendingMergeLinks(WorkspaceInfo wkInfo, MountPoint mount)
        {
            List<PendingMergeLink> result = new List<PendingMergeLink>();

            result.AddRange(GetPendingMergesToCheckin(wkInfo, mount));

            PendingMergeLink inProgressLink =
                MergeDataStoreFactory.BuildMergeProgressStorer().GetInProgressMergeLink(wkInfo, mount);

            if (inProgressLink != null)
                result.Add(inProgressLink);

            return result;
        }

        /// <summary>
        /// Moves the workspace checkout branch to targetBranch inside a WorkspaceTree transaction,
        /// rolling back if the tree handler throws.
        /// </summary>
        public void UpdateCheckoutBranch(WorkspaceInfo wkInfo, BranchInfo targetBranch)
        {
            TransactionManager.Get().CreateWorkspaceTransaction(
                wkInfo, LockingOperationType.WorkspaceTree);

            try
            {
                WorkspaceTreeHandler.Get().UpdateCheckoutBranch(wkInfo, targetBranch);

                TransactionManager.Get().CommitWorkspaceTransaction(wkInfo);
            }
            catch (Exception)
            {
                TransactionManager.Get().RollbackWorkspaceTransaction(wkInfo);
                throw;
            }
        }

        /// <summary>
        /// Creates an xlink at path inside a WorkspaceTree transaction. It first runs the
        /// modifiable-xlink check, the checkout-branch check and a check that the xlink does not
        /// load a repository inside itself. The root revision is resolved with a null parent
        /// repository info. Returns an empty WkTriggerResult, since no trigger runs here.
        /// </summary>
        public WkTriggerResult CreateXlink(
            WorkspaceInfo wkInfo, string path, ClientXlink xlink, int itemFsProtection)
        {
            WkTriggerResult result = new WkTriggerResult();

            CmAssert.CheckForNullParams(xlink);

            TransactionManager.Get().CreateWorkspaceTransaction(
                wkInfo, LockingOperationType.WorkspaceTree);

            try
            {
                WorkspaceTreeOperations wkTreeOp =
                    new WorkspaceTreeOperations(wkInfo);

                HashSet<string> modifiableXlinkCache = new HashSet<string>();

                wkTreeOp.CheckIsUnderModifiableXlink(
                    path, modifiableXlinkCache);

                long coBrId = WorkingBranchResolverProvider
                    .GetWorkingBranchResolver(wkInfo)
                        .GetWorkingBranchIdWithBranchExpansionByPath(path);

                CheckoutBranchChecker.CheckCheckoutBranchId(coBrId);

                wkTreeOp.CheckRepositoryLoadedInsideItself(path, xlink);

                RepositoryInfo parentRepInfo = null;

                wkTreeOp.CreateXlink(path, xlink,
                    SelectorSolver.TreeSolver.GetXlinkedRootRevision(xlink, parentRepInfo),
                    itemFsProtection, coBrId);

                TransactionManager.Get().CommitWorkspaceTransaction(wkInfo);
            }
            catch
            {
                TransactionManager.Get().RollbackWorkspaceTransaction(wkInfo);
                throw;
            }

            return result;
        }

        /// <summary>
        /// Edits one xlink in its own WorkspaceTree transaction; DoEditXlink refuses when there are
        /// changes inside the xlink.
        /// </summary>
        public WkTriggerResult EditXlink(
            WorkspaceInfo wkInfo, string path, ClientXlink xlink)
        {
            WkTriggerResult result = new WkTriggerResult();

            CmAssert.CheckForNullParams(xlink);

            TransactionManager.Get().CreateWorkspaceTransaction(
                wkInfo, LockingOperationType.WorkspaceTree);

            try
            {
                WorkspaceTreeOperations wkTreeOp =
                    new WorkspaceTreeOperations(wkInfo);

                DoEditXlink(path, xlink, wkTreeOp);

                TransactionManager.Get().CommitWorkspaceTransaction(wkInfo);
            }
            catch
            {
                TransactionManager.Get().RollbackWorkspaceTransaction(wkInfo);
                throw;
            }

            return result;
        }

        /// <summary>
        /// Edits several xlinks in a single transaction; paths and xlinks are paired by index, and
        /// a failure on any pair rolls back every edit made before it.
        /// </summary>
        public WkTriggerResult EditXlinks(
            WorkspaceInfo wkInfo, List<string> paths, List<ClientXlink> xlinks)
        {
            WkTriggerResult result = new WkTriggerResult();

            if (paths.Count == 0)
                return result;

            CmAssert.CheckForNullParams(paths, xlinks);

            TransactionManager.Get().CreateWorkspaceTransaction(
                wkInfo, LockingOperationType.WorkspaceTree);

            try
            {
                WorkspaceTreeOperations wkTreeOp =
                    new WorkspaceTreeOperations(wkInfo);

                for (int i = 0; i < paths.Count; i++)
                {
                    DoEditXlink(paths[i], xlinks[i], wkTreeOp);
                }

                TransactionManager.Get().CommitWorkspaceTransaction(wkInfo);
            }
            catch
            {
                TransactionManager.Get().RollbackWorkspaceTransaction(wkInfo);
                throw;
            }

            return result;
        }

        /// <summary>
        /// Returns the xlink with updated expansion rules; the return happens only after the commit
        /// succeeds.
        /// </summary>
        public ClientXlink UpdateXlinkExpansionRules(
            WorkspaceInfo wkInfo,
            string xlinkPath,
            IList<ExpansionRule> rules)
        {
            TransactionManager.Get().CreateWorkspaceTransaction(
                wkInfo, LockingOperationType.WorkspaceTree);

            try
            {
                WorkspaceTreeOperations wkTreeOp =
                    new WorkspaceTreeOperations(wkInfo);

                ClientXlink updatedXlink =
                    wkTreeOp.UpdateXlinkExpansionRules(xlinkPath, rules);

                TransactionManager.Get().CommitWorkspaceTransaction(wkInfo);

                return updatedXlink;
            }
            catch
            {
                TransactionManager.Get().RollbackWorkspaceTransaction(wkInfo);
                throw;
            }
        }

        /// <summary>
        /// Updates the xlink's expansion rules without recording a pending change, inside a
        /// WorkspaceTree transaction.
        /// </summary>
        public void UpdateExpansionRulesWithoutCreatingChange(
            WorkspaceInfo wkInfo,
            string xlinkPath,
            IList<ExpansionRule> rules)
        {
            TransactionManager.Get().CreateWorkspaceTransaction(
                wkInfo, LockingOperationType.WorkspaceTree);

            try
            {
                WorkspaceTreeOperations wkTreeOp =
                    new WorkspaceTreeOperations(wkInfo);

                wkTreeOp.UpdateXlinkExpansionRulesWithoutCreatingChange(xlinkPath, rules);

                TransactionManager.Get().CommitWorkspaceTransaction(wkInfo);
            }
            catch
            {
                TransactionManager.Get().RollbackWorkspaceTransaction(wkInfo);
                throw;
            }
        }

        /// <summary>
        /// Uses the transaction manager passed in rather than TransactionManager.Get(), so the
        /// caller decides which manager creates, commits and rolls back this transaction.
        /// </summary>
        public void UpdateLocalTimestamps(
            WorkspaceInfo wkInfo,
            List<FileWithContentUnchangedAndTimestampModified> fileTimestamps,
            ITransactionManager trManager)
        {
            WorkspaceTreeOperationsCache wkTreeCache = new WorkspaceTreeOperationsCache();
            WorkspaceTreeOperations wkTreeOp = wkTreeCache.Get(
                wkInfo);

            trManager.CreateWorkspaceTransaction(wkInfo, LockingOperationType.WorkspaceTree);

            try
            {
                wkTreeOp.UpdateLocalTimestamps(fileTimestamps);

                trManager.CommitWorkspaceTransaction(wkInfo);
            }
            catch
            {
                trManager.RollbackWorkspaceTransaction(wkInfo);
                throw;
            }
        }

        /// <summary>
        /// An xlink with pending changes inside it cannot be edited; the self-load check runs
        /// before EditXlink, so a rejected xlink is never written.
        /// </summary>
        void DoEditXlink(string path, ClientXlink xlink, WorkspaceTreeOperations wkTreeOp)
        {
            if (wkTreeOp.HasChangesInside(path))
                throw new CmException("CANNOT_EDIT_XLINK_WITH_CHANGES");

            wkTreeOp.CheckRepositoryLoadedInsideItself(path, xlink);
            wkTreeOp.EditXlink(path, xlink);
        }

        /// <summary>
        /// Runs the after trigger of the given server transaction on each server in turn, and no
        /// failure stops the loop. A CmAfterTriggerException is recorded as it is. Any other
        /// exception is wrapped as ERROR_TRIGGER_EXCEPTION with event "after", type "checkin", an
        /// empty third argument and the message.
        /// </summary>
        void ExecuteAfterCheckinTrigger(Guid trId, List<string> servers, WkTriggerResult result)
        {
            if (servers == null || servers.Count == 0)
                return;

            foreach (string server in servers)
            {
                try
                {
                    ITriggerHandler triggerHandler = CmConnection.Get().GetTriggerHandler(server);

                    triggerHandler.ExecuteAfterTrigger(trId);
                }
                catch (CmAfterTriggerException ex)
                {
                    result.AddTriggerMsg(ex);
                }
                catch (Exception ex)
                {
                    CmAfterTriggerException cmExc = new CmAfterTriggerException(
                        "ERROR_TRIGGER_EXCEPTION", new object[] {
                            EnumTriggerEventType.after.ToString(),
                            EnumTriggerType.checkin.ToString(),
                            string.Empty, ex.Message });

                    result.AddTriggerMsg(cmExc);
                }
            }
        }

        /// <summary>
        /// Resolves the repository info for the spec through the shared resolver provider.
        /// </summary>
        RepositoryInfo GetRepInfo(RepositorySpec repSpec)
        {
            return RepositorySpecResolverProvider.Get().GetRepInfo(repSpec);
        }

        /// <summary>
        /// Returns the caller's solved-conflict array and puts in its place a clone in which each
        /// ClientWritableXlinkConflict is converted to its common form. Other conflicts stay in the
        /// clone unchanged. A null source or null conflicts return null and change nothing. The
        /// returned array is what RestoreClientConflictsInfo later puts back on the merge source.
        /// </summary>
        MergeConflictArray CleanClientConflictsInfo(MergeSource source)
        {
            if (source == null ||
                source.PreviousSolvedConflicts == null)
                return null;

            MergeConflictArray resolvedConflicts = source.PreviousSolvedConflicts;

            // Working on a clone keeps the caller's array and its client-form entries intact, so
            // the same objects can be restored and matched afterwards.
            source.PreviousSolvedConflicts = source.PreviousSolvedConflicts.Clone();

            for (int i = 0; i < source.PreviousSolvedConflicts.Count; i++)
            {
                ClientWritableXlinkConflict resolvedWritableXlinkCc =
                    source.PreviousSolvedConflicts[i] as ClientWritableXlinkConflict;

                if (resolvedWritableXlinkCc == null)
                    continue;

                source.PreviousSolvedConflicts[i] =
                    ClientWritableXlinkConflict.ConvertClientToCommon(resolvedWritableXlinkCc);
            }

            return resolvedConflicts;
        }

        /// <summary>
        /// Puts the caller's solved conflicts back, then converts each writable-xlink conflict in
        /// the result to client form. A converted conflict equal to an already resolved client
        /// conflict is replaced by that resolved object and dropped from the pending list. Resolved
        /// ones never matched are appended at the end. Example: result {X, Y} and resolved {Y', Z'}
        /// with Y equal to Y' gives {X, Y', Z'}.
        /// </summary>
        void RestoreClientConflictsInfo(
            MergeSource mergeSource,
            MergeResult result,
            MergeConflictArray originalResolvedConflicts)
        {
            mergeSource.PreviousSolvedConflicts = originalResolvedConflicts;

            if (result == null || result.ResultConflicts == null)
                return;

            IList resolvedWritableConflicts =
                GetResolvedWritableConflicts(originalResolvedConflicts);

            for (int i = 0; i < result.ResultConflicts.WritableXlinkConflicts.Count; i++)
            {
                WritableXlinkConflict commonWritableXlinkCc =
                    result.ResultConflicts.WritableXlinkConflicts[i] as WritableXlinkConflict;

                ClientWritableXlinkConflict clientWritableXlinkCc =
                    ClientWritableXlinkConflict.ConvertCommonToClient(commonWritableXlinkCc);

                result.ResultConflicts.WritableXlinkConflicts[i] = clientWritableXlinkCc;

                // Scanning from the end lets RemoveAt drop a match without shifting elements still
                // to be visited. Every equal resolved conflict is removed, and the one at the
                // lowest index is left in the result.
                int index = resolvedWritableConflicts.Count - 1;
                while (index >= 0)
                {
                    WritableXlinkConflict resolvedWritableXlinkCc =
                        resolvedWritableConflicts[index] as WritableXlinkConflict;

                    if (!clientWritableXlinkCc.Equals(resolvedWritableXlinkCc))
                    {
                        index--;
                        continue;
                    }

                    result.ResultConflicts.WritableXlinkConflicts[i] = resolvedWritableXlinkCc;
                    resolvedWritableConflicts.RemoveAt(index);
                    index--;
                }
            }

            // Every remaining entry is a ClientWritableXlinkConflict, because
            // GetResolvedWritableConflicts keeps only that type.
            foreach (ClientWritableXlinkConflict pendingResolvedConflict in resolvedWritableConflicts)
            {
                result.ResultConflicts.WritableXlinkConflicts.Add(pendingResolvedConflict);
            }
        }

        /// <summary>
        /// Returns the ClientWritableXlinkConflict entries of the solved conflicts as a new list,
        /// or an empty list for null or empty input, so the caller can remove entries without
        /// touching the merge source.
        /// </summary>
        List<MergeConflict> GetResolvedWritableConflicts(
            MergeConflictArray resolvedConflicts)
        {
            List<MergeConflict> result = new List<MergeConflict>();

            if (resolvedConflicts == null ||
                resolvedConflicts.Count == 0)
                return result;

            foreach (MergeConflict conflict in resolvedConflicts)
            {
                if (!(conflict is ClientWritableXlinkConflict))
                    continue;

                result.Add(conflict);
            }

            return result;
        }

        /// <summary>
        /// Builds an EditLocks for the workspace and releases the locks left after checkin for the
        /// mount and branch.
        /// </summary>
        void UnlockItemsAfterCheckin(
            WorkspaceInfo wkInfo,
            MountPointWithPath mountPoint,
            BranchInfo branch,
            List<TreeChangedNode> serverCheckouts,
            WorkspaceTreeNode[] ciNodes)
        {
            EditLocks editLocks = new EditLocks(wkInfo);
            editLocks.UnlockItemsAfterCheckin(
                mountPoint, branch, serverCheckouts, ciNodes);
        }

        /// <summary>
        /// Locks the checked-out paths through ItemsLocker; OpCheckout calls it only outside the
        /// conditional-lock mode and when SkipLock is not set.
        /// </summary>
        void LockCheckedOutItems(WorkspaceInfo wkInfo, string[] paths)
        {
            ItemsLocker itemsLocker = new ItemsLocker(wkInfo);
            itemsLocker.LockCheckedoutItems(paths);
        }

        /// <summary>
        /// A merge-to is treated as unsupported only when the server reports UNEXPECTED_ERROR and
        /// at least one solved conflict is a file conflict.
        /// </summary>
        static bool IsNotSupportedMergeToError(
            string keyMessage,
            MergeConflictArray previousSolvedConflicts)
        {
            return keyMessage == "UNEXPECTED_ERROR" &&
                IsThereAnyFileConflict(previousSolvedConflicts);
        }

        /// <summary>
        /// Returns true as soon as one solved conflict is a FileConflict.
        /// </summary>
        static bool IsThereAnyFileConflict(MergeConflictArray solvedConflicts)
        {
            foreach (MergeConflict conflict in solvedConflicts)
            {
                if (conflict is FileConflict)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// True when every bit of option is set in options; for example IgnoreFailed checked
        /// against IgnoreFailed | SkipLock gives true, and against SkipLock alone gives false. The
        /// three overloads below apply the same test to the other option enums.
        /// </summary>
        static bool IsOptionEnabled(OpAddOptions option, OpAddOptions options)
        {
            return ((option & options) == option);
        }

        static bool IsOptionEnabled(OpCheckoutOptions option, OpCheckoutOptions options)
        {
            return ((option & options) == option);
        }

        static bool IsOptionEnabled(OpRemoveOptions option, OpRemoveOptions options)
        {
            return ((option & options) == option);
        }

        static bool IsOptionEnabled(OpMoveOptions option, OpMoveOptions options)
        {
            return ((option & options) == option);
        }

        /// <summary>
        /// Loggers by category: Performance for checkin and shelve timings, Merge for the memory
        /// figure after merge calculation, Checkin for rollback and restore failures.
        /// </summary>
        static readonly ILog mPerfLog = LogManager.GetLogger("Performance");
        static readonly ILog mMergeLog = LogManager.GetLogger("Merge");
        static readonly ILog mCheckinLog = LogManager.GetLogger("Checkin");

        /// <summary>
        /// Holds the instance created by Get; it stays null until the first call.
        /// </summary>
        static OperationsHandler mInstance = null;
    }
}
