/*
 * Run normalizes the flags, locks the workspace, and builds a CheckinData tree with one node per
 * repository, the linked ones under Children. It then runs the before triggers, fills the data of
 * each changed node, and optionally drops unchanged checked-out items. After that it uploads
 * content and confirms each changeset, cleaning uploaded content if either of those two steps
 * fails, and runs the after triggers. Every step recurses into Children first. GetCheckinStatus
 * reads mUploadInfo and mStatus from another thread, and UploadData updates them as repositories
 * are sent.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Codice.Client.BaseCommands.Triggers;
using Codice.Client.Commands;
using Codice.Client.Commands.CheckIn;
using Codice.Client.Commands.Tree;
using Codice.Client.Common;
using Codice.Client.Common.FsNodeReaders;
using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.WorkspaceServer;
using Codice.LogWrapper;

namespace Codice.Client.BaseCommands.CheckIn
{
    /// <summary>
    /// Checks in the pending changes of a workspace: one changeset on the workspace repository
    /// and one on each writable xlinked repository with changes. The linked repositories are
    /// committed first, so the parent commits the xlink pointing at the changeset just created.
    /// </summary>
    public class CheckinOperation : ICheckinOperation
    {
        /// <summary>
        /// The notifier may be null; unchanged items are then removed without any message.
        /// </summary>
        public CheckinOperation(ICmdNotifier notifier)
        {
            mNotifier = notifier;
        }

        /// <summary>
        /// No hook for adding local changes is passed, so GenerateCheckinData gets null for it.
        /// </summary>
        public virtual CheckinResult Run(WorkspaceInfo wkInfo, CheckinParams checkinParams)
        {
            return Run(wkInfo, checkinParams, null);
        }

        /// <summary>
        /// Status, total size and transferred size of the running check-in, read from another
        /// thread while Run works.
        /// </summary>
        public CheckinStatus GetCheckinStatus()
        {
            CheckinStatus result = new CheckinStatus();
            result.Status = mStatus;
            result.TotalSize = mUploadInfo.TotalSize;
            result.TransferredSize = mUploadInfo.GetTransferredSize();
            result.CurrentCheckinBlock = mUploadInfo.GetCurrentUploadBlock();
            return result;
        }

        internal CheckinResult Run(
            WorkspaceInfo wkInfo,
            CheckinParams checkinParams,
            CheckinData.IAddLocalChangesToChangedTree addLocalChanges)
        {
            // Started is set before locking, WaitingForUpload just before the upload, and Finished
            // only on success, so after a failure the status stays at the last step reached.
            mStatus = EnumCheckinStatus.Started;

            // A directory given to check in stands for the changes below it.
            if (CheckinGenericOperation.IsFlagActive(
                    checkinParams.flags, CheckinFlags.CheckinDirectoryChildren) &&
                !CheckinGenericOperation.IsFlagActive(
                    checkinParams.flags, CheckinFlags.CheckinNotRecursive))
            {
                // Example: CheckinDirectoryChildren alone gets Recurse added;
                // CheckinDirectoryChildren with CheckinNotRecursive leaves the flags as they are.
                checkinParams.flags |= CheckinFlags.Recurse;
            }

            // One choice for the whole tree: every repository is either shelved or checked in.
            bool bShelve = CheckinGenericOperation.IsFlagActive(
                checkinParams.flags, CheckinFlags.Shelve);
            // Triggers run by default; DisableCheckinTriggers skips both the before and the after
            // triggers.
            bool bRunTriggers = !CheckinGenericOperation.IsFlagActive(
                checkinParams.flags, CheckinFlags.DisableCheckinTriggers);

            // The workspace stays locked from reading the changes until the last changeset is
            // confirmed, so nothing changes it in between.
            TransactionManager.Get().LockWorkspace(wkInfo, LockingOperationType.Checkin);

            // The finally unlocks the workspace on every exit, including the empty check-in and
            // trigger failures.
            try
            {
                CheckinData ciData = CheckinData.GenerateCheckinData(
                    wkInfo, checkinParams, addLocalChanges);

                // Thrown before any trigger or upload runs, so an empty check-in leaves nothing
                // behind.
                if (!HasSomethingToCheckin(ciData))
                    throw BuildEmptyCheckinException(ciData);

                if (bRunTriggers)
                {
                    RunTriggers(ciData, EnumTriggerEventType.before,
                        checkinParams.comment, null);
                }

                // Creates the CheckinData of each changed file and symlink node; SetNewIds later
                // writes the new ids into it, so this must run before the upload.
                FillCheckinInfo(ciData);

                if (CheckinGenericOperation.IsFlagActive(
                        checkinParams.flags, CheckinFlags.SkipUnchanged))
                {
                    // This may leave a repository, or a whole linked child, with nothing to
                    // commit.
                    RemoveSameData(ciData, checkinParams.comment);
                }

                CheckinResult result;
                // Only upload and confirm failures remove uploaded content; earlier steps have
                // uploaded nothing, and the original exception is rethrown.
                try
                {
                    mStatus = EnumCheckinStatus.WaitingForUpload;
                    UploadData(ciData);

                    result = Confirm(
                        ciData, checkinParams.comment, checkinParams.time, bShelve);
                }
                catch
                {
                    RemoveUploadedData(ciData);
                    throw;
                }

                // After triggers run outside the inner try, so a failure in them does not remove
                // the content of changesets already created.
                if (bRunTriggers)
                {
                    RunTriggers(ciData, EnumTriggerEventType.after,
                        checkinParams.comment, result);
                }

                mStatus = EnumCheckinStatus.Finished;
                return result;
            }
            finally
            {
                TransactionManager.Get().UnlockWorkspace(wkInfo);
            }
        }

        /// <summary>
        /// A repository counts as non-empty with a changed tree, pending merge links, or any linked
        /// child, even one that is itself empty; for example, no tree and no links but one child
        /// gives true.
        /// </summary>
        static bool HasSomethingToCheckin(CheckinData ciData)
        {
            if (ciData.ChangedTree != null)
                return true;

            if (ciData.PendingMergeLinks != null && ciData.PendingMergeLinks.Length > 0)
                return true;

            return ciData.Children.Count > 0;
        }

        static Exception BuildEmptyCheckinException(CheckinData ciData)
        {
            // For example, loaded changeset 12 on a repository displayed as rep@server gives
            // "cs:12@rep@server".
            string currentCsetSpec = string.Format("cs:{0}@{1}",
                ciData.LoadedChangesetId,
                RepositorySpecExtensions.ToDisplayString(ciData.RepInfo.GetRepSpec()));

            return new CheckinGenericOperation.EmptyCheckinException(
                BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.NoChangesInWk),
                currentCsetSpec);
        }

        /// <summary>
        /// Children are filled first. A repository with only merge links or linked children has no
        /// tree to fill. Each repository gets its own FsReader with a fresh node cache.
        /// </summary>
        static void FillCheckinInfo(CheckinData ciData)
        {
            foreach (CheckinData child in ciData.Children)
                FillCheckinInfo(child);

            if (ciData.ChangedTree == null)
                return;

            CheckinInfoFiller.FillCheckinInfo(
                ciData.WkInfo,
                ciData.ChangedTree,
                ciData.ChangedPathResolver,
                new FsReader(new CachedFsNodeReader()),
                CmConnection.Get().GetWorkspaceTreeHandler());
        }

        /// <summary>
        /// Asks the server which checked-out items hold the same content as their base and takes
        /// them out of the check-in. A linked repository left with nothing to commit is taken out
        /// of its parent too.
        /// </summary>
        void RemoveSameData(CheckinData ciData, string comment)
        {
            // The loop walks a copy because it removes children from the list, and changing a List
            // while enumerating it throws.
            foreach (CheckinData child in new List<CheckinData>(ciData.Children))
            {
                // Grandchildren are pruned first, so a child whose whole subtree turned out
                // unchanged counts as empty here.
                RemoveSameData(child, comment);

                if (HasSomethingToCheckin(child))
                    continue;

                ciData.Children.Remove(child);

                if (ciData.ChangedTree != null)
                    ciData.CleanUnchangedChild(child);
            }

            if (ciData.ChangedTree == null)
                return;

            // The server is asked with the same comment and loaded changeset as the real check-in,
            // and with the merge-needed check skipped.
            TryCheckinSource source = new TryCheckinSource();
            source.comment = comment;
            source.loadedChangesetId = ciData.LoadedChangesetId;

            CheckinException[] exceptions = CmConnection.Get()
                .GetItemHandler(ciData.RepInfo.Server)
                .TryCheckIn(
                    ciData.RepInfo.Id,
                    ciData.WorkingBrId,
                    ciData.ChangedTree,
                    source,
                    TryCheckinOptions.SkipCheckMergeNeeded);

            // Only errors whose key message is SAME_DATA_KEY are kept; entries with a null
            // Exception and other errors are ignored here.
            List<CheckinException> sameData = new List<CheckinException>();
            if (exceptions != null)
            {
                foreach (CheckinException ex in exceptions)
                {
                    if (ex.Exception != null && ex.Exception.KeyMessage == SAME_DATA_KEY)
                        sameData.Add(ex);
                }
            }

            if (sameData.Count == 0)
                return;

            SameDataNodesExtractor extractor = new SameDataNodesExtractor(
                ciData.ChangedPathResolver);

            List<TreeChangedNode> sameDataNodes = extractor.GetSameDataNodes(
                ciData.ChangedTree, sameData.ToArray());

            NotifySameData(extractor.GetSameDataPaths(sameDataNodes));

            // A true result empties the changed tree, so the parent can drop this repository if it
            // has no merge links or children left.
            if (SameDataPruner.PruneSameDataNodes(ciData.ChangedTree, sameDataNodes))
                ciData.SetChangedTreeAsNull();
        }

        void NotifySameData(IList<string> paths)
        {
            if (mNotifier == null)
                return;

            foreach (string path in paths)
            {
                // One message per path, such as "/src/a.c (text)", where the text in parentheses
                // is the localized unchanged note.
                mNotifier.NotifyMessage(string.Format("{0} ({1})", path,
                    BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.CheckedOutUnchangedKey)));
            }
        }

        /// <summary>
        /// Gives each file to upload a new id in its repository and sends its content, the linked
        /// repositories first. The sizes of every repository add to one total.
        /// </summary>
        void UploadData(CheckinData ciData)
        {
            // Children go first, so their sizes enter the total before the parent's; for example,
            // a child with 50 bytes and a root with 100 bytes show a total of 50, then 150.
            foreach (CheckinData child in ciData.Children)
                UploadData(child);

            if (ciData.ChangedTree == null)
                return;

            long totalSize;
            List<TreeChangedNode> itemsToUpload = CheckinTreeWalker.GetCiItemsToUpload(
                ciData.ChangedTree, ciData.ChangedPathResolver, out totalSize);

            // With nothing to upload, no ids are requested and the total stays unchanged.
            if (itemsToUpload.Count == 0)
                return;

            SetNewIds(ciData.RepInfo, itemsToUpload);

            // The total grows before sending, so GetCheckinStatus already includes this repository
            // while it uploads; CompleteRepositoryUploaded gets the same size afterwards.
            mUploadInfo.AddTotalSize(totalSize);

            // The compression and hash filters are built from the workspace path; the hash
            // algorithm comes from the repository, with a fallback.
            CheckInFileUploader.UploadData(
                ciData.RepInfo,
                CompressionFilter.BuildFromWorkspace(ciData.WkInfo.ClientPath),
                BuildHashAlgorithmFilter.Build(
                    GetRepositoryHashingAlgorithmWithFallback.Get(
                        CmConnection.Get().GetRepositoryHandler(ciData.RepInfo.Server),
                        ciData.RepInfo.Id),
                    ciData.WkInfo.ClientPath),
                ciData.ChangedPathResolver,
                itemsToUpload,
                mUploadInfo,
                null);

            mUploadInfo.CompleteRepositoryUploaded(totalSize);
        }

        static void SetNewIds(RepositoryInfo repInfo, List<TreeChangedNode> itemsToUpload)
        {
            // One request gets as many ids as there are items, and the i-th id goes to the i-th
            // node; the cast unboxes, so each element must be a boxed long.
            IList ids = CmConnection.Get().GetItemHandler(repInfo.Server)
                .GetNewRepositoryIds(repInfo.Id, itemsToUpload.Count);

            int i = 0;
            foreach (TreeChangedNode node in itemsToUpload)
                node.CheckinData.NewId = (long)ids[i++];
        }

        /// <summary>
        /// Commits the linked repositories first: each new changeset becomes the target of the
        /// xlink that the parent commits.
        /// </summary>
        CheckinResult Confirm(
            CheckinData ciData, string comment, DateTime time, bool bShelve)
        {
            // Results are kept in the order of Children, because later lookups, here and in
            // RunTriggers, find a child's result by its position.
            List<CheckinResult> childResults = new List<CheckinResult>();

            foreach (CheckinData child in ciData.Children)
            {
                CheckinResult childResult = Confirm(child, comment, time, bShelve);
                childResults.Add(childResult);

                // The new changeset becomes the target of the xlink only when the child has an
                // xlink node and reported a new target.
                if (child.XlinkNode != null && childResult.NewXlinkTarget != null)
                    child.XlinkNode.Xlink = childResult.NewXlinkTarget;
            }

            WkCheckInResult opResult = null;

            // A repository with neither changes nor merge links creates no changeset; opResult
            // stays null and the result is built from ciData alone.
            if (ciData.ChangedTree != null || ciData.PendingMergeLinks.Length > 0)
            {
                CheckinOperationData opData = BuildOperationData(ciData, comment, time);

                IOperationsHandler opHandler = CmConnection.Get().GetOperationsHandler();
                opResult = bShelve ? opHandler.OpShelve(opData) : opHandler.OpCheckIn(opData);

                // The server returns the error instead of throwing it. The repository is then left
                // uncommitted, so RemoveUploadedData cleans its content but keeps the content of
                // children already committed.
                if (opResult.CiError != null)
                    throw BuildCheckinError(opResult.CiError, ciData);

                // Marks the repository committed, which makes RemoveUploadedData skip it and lets
                // its after triggers run.
                ciData.SetAsCommited();

                mLog.InfoFormat("Checked in {0} on {1}",
                    opResult.CreatedChangeset, ciData.Mount.MountPath);
            }

            CheckinResult result = CheckinResultConverter.GetResult(ciData, opResult);
            result.RepSpec = ciData.RepInfo.GetRepSpec();
            result.WorkingBrId = ciData.WorkingBrId;
            result.Children = childResults;

            // Only committed children add their changesets, each tagged with the child's mount.
            foreach (CheckinData child in ciData.Children)
            {
                if (!child.IsCommited)
                    continue;

                // The index matches childResults because both follow Children, which Confirm does
                // not change.
                CheckinResult childResult = childResults[ciData.Children.IndexOf(child)];

                foreach (string cset in childResult.CreatedChangesets)
                    result.CreatedChangesets.Add(ChangesetMountSpec.AppendMountSpec(cset, child.Mount));
            }

            return result;
        }

        static CheckinOperationData BuildOperationData(
            CheckinData ciData, string comment, DateTime time)
        {
            CheckinOperationData result = new CheckinOperationData();
            result.WkInfo = ciData.WkInfo;
            result.Mount = ciData.Mount;
            result.RepInfo = ciData.RepInfo;
            result.Branch = ciData.WorkingBranch;
            result.ParentChangesetId = ciData.LoadedChangesetId;
            // No date given means the server stamps the changeset with its own time.
            result.UtcTimeTicks = time == DateTime.MinValue ?
                0 : (ulong)time.ToUniversalTime().Ticks;
            result.ChangedTree = ciData.ChangedTree;
            result.Comment = comment;
            result.bIsFullWorkspaceCheckin = ciData.IsFullCheckin;
            result.WorkspaceBasePath = ciData.WorkspaceBasePath;
            result.PendingMergeLinks = ciData.PendingMergeLinks;
            return result;
        }

        /// <summary>
        /// A head that moved on the server comes back as the merge-needed error of the client,
        /// which names the mount, so the command can offer to merge the incoming changes.
        /// </summary>
        static Exception BuildCheckinError(Exception error, CheckinData ciData)
        {
            // Other errors are returned unchanged.
            CmMergeNeededException mergeNeeded = error as CmMergeNeededException;

            if (mergeNeeded == null)
                return error;

            // The first two arguments are read as changeset specs; a non-string value becomes null
            // through "as" and then -1.
            object[] args = mergeNeeded.GetExceptionArguments();

            return new CmClientMergeNeededException(
                mergeNeeded,
                GetChangesetId(args[0] as string),
                GetChangesetId(args[1] as string),
                ciData.Mount,
                ciData.WkInfo);
        }

        /// <summary>
        /// Reads the number of a changeset spec such as "cs:12@rep@server" or "12"; -1 when
        /// there is none.
        /// </summary>
        static long GetChangesetId(string csetSpec)
        {
            if (string.IsNullOrEmpty(csetSpec))
                return -1;

            string spec = csetSpec;

            // For example, "cs:12@rep@server" is cut at the first '@' to "cs:12", then after the
            // last ':' to "12", giving 12; "cs:abc" gives -1.
            int atIndex = spec.IndexOf('@');
            if (atIndex >= 0)
                spec = spec.Substring(0, atIndex);

            int colonIndex = spec.LastIndexOf(':');
            if (colonIndex >= 0)
                spec = spec.Substring(colonIndex + 1);

            long result;
            return long.TryParse(spec.Trim(), out result) ? result : -1;
        }

        /// <summary>
        /// The content sent for a repository whose changeset was not created stays unused on the
        /// server, so it is removed when the check-in fails.
        /// </summary>
        static void RemoveUploadedData(CheckinData ciData)
        {
            foreach (CheckinData child in ciData.Children)
                RemoveUploadedData(child);

            // Children are cleaned first in any case; a committed repository keeps its content,
            // and one without a tree uploaded nothing.
            if (ciData.IsCommited || ciData.ChangedTree == null)
                return;

            // A cleaning failure is only logged, so the check-in error that Run rethrows still
            // reaches the caller.
            try
            {
                UploadedDataCleaner.RemoveUploadedFiles(
                    ciData.RepInfo,
                    UploadedDataCleaner.GetUploadedFilesData(ciData.ChangedTree));
            }
            catch (Exception ex)
            {
                mLog.WarnFormat("The uploaded data of {0} could not be removed: {1}",
                    ciData.Mount.MountPath, ex.Message);
            }
        }

        /// <summary>
        /// Linked repositories run their triggers before the parent, as they are committed
        /// before it.
        /// </summary>
        static void RunTriggers(
            CheckinData ciData,
            EnumTriggerEventType eventType,
            string comment,
            CheckinResult result)
        {
            for (int i = 0; i < ciData.Children.Count; i++)
            {
                // The before event passes no result, so every child gets null; afterwards
                // result.Children is indexed in the same order as Children.
                CheckinResult childResult = result == null || result.Children == null ?
                    null : result.Children[i];

                RunTriggers(ciData.Children[i], eventType, comment, childResult);
            }

            if (ciData.ChangedTree == null)
                return;

            long createdChangesetId = -1;
            // Before triggers get -1 as the changeset id; an uncommitted repository runs no after
            // trigger.
            if (eventType == EnumTriggerEventType.after)
            {
                if (!ciData.IsCommited)
                    return;

                createdChangesetId = result.LastCreatedChangesetId;
            }

            TriggerManager.RunCheckInTriggers(
                ciData.WkInfo,
                ciData.RepInfo,
                ciData.Mount,
                ciData.ChangedTree,
                new TriggerManager.PendingMergeLinksWithRepository[] {
                    new TriggerManager.PendingMergeLinksWithRepository(
                        ciData.RepInfo, ciData.PendingMergeLinks) },
                createdChangesetId,
                comment,
                EnumTriggerType.clientcheckin,
                eventType,
                ciData.ChangedPathResolver);
        }

        readonly ICmdNotifier mNotifier;
        /// <summary>
        /// Shared across repositories: UploadData adds to it and GetCheckinStatus reads it from
        /// another thread.
        /// </summary>
        readonly UploadInfo mUploadInfo = new UploadInfo();
        /// <summary>
        /// Volatile so a status poll on another thread sees the latest step.
        /// </summary>
        volatile EnumCheckinStatus mStatus = EnumCheckinStatus.Started;

        /// <summary>
        /// Compared with the KeyMessage of each error returned by TryCheckIn to find unchanged
        /// items.
        /// </summary>
        const string SAME_DATA_KEY = "CANT_CHECKIN_SAME_DATA";

        static readonly ILog mLog = LogManager.GetLogger("Checkin");
    }
}
