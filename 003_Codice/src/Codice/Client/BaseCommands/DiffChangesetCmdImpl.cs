/*
 * Computes the differences between two changesets of a repository by asking the server's item
 * handler, and wraps each result in a ClientDiff tied to a mount point. Changed xlinks are
 * expanded in place: the linked repository is diffed between the base and new xlink changesets,
 * over the whole tree or a subtree, and this recurses back through GetClientDiffs so nested xlinks
 * expand too. A second path starts from an existing list of branch diffs. It queries the merges
 * whose destination branch is that branch, diffs each merged-in changeset against its parent, and
 * drops the branch diffs that the merged changeset reproduces. DifferencesFinder indexes the
 * branch diffs by mount, status and item, and a mount-to-branch map is used in the revision
 * checks. Progress and raw messages go through an optional ProgressStatus, and a cancellation
 * makes the clean-diff path return null.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Mount;
using Codice.Client.BaseCommands.Diff;
using Codice.Client.Commands;
using Codice.Client.Commands.Xlinks;
using Codice.Client.Common;
using Codice.Client.Common.Xlinks;
using Codice.CM.Common.Tree;
using Codice.CM.Interfaces;
using Codice.LogWrapper;


namespace Codice.Client.BaseCommands
{
    public class DiffChangesetCmdImpl : CmdImpl
    {
        /// <summary>
        /// Keys passed to NotifyRawMessage to identify each clean-diff progress step: calculating
        /// merges, the total number of changesets, each processed changeset, and completion.
        /// </summary>
        const string CLEAN_CALCULATE_MERGES_KEY = "CALCULATING_MERGES";
        const string CLEAN_TOTAL_MERGES_KEY = "START_SKIP_CSETS";
        const string CLEAN_PROCESS_CSET_KEY = "PROCESSING_CSET";
        const string CLEAN_FINISH = "CLEAN_FINISH";

        public DiffChangesetCmdImpl(ICmdNotifier notifier) : base(notifier)
        {
        }

        /// <summary>
        /// Uses the item handler provider returned by CmConnection.Get().
        /// </summary>
        public List<ClientDiff> Diff(
            RepositoryInfo repInfo,
            long src,
            long dst,
            DiffModifiers options)
        {
            return Diff(repInfo, src, dst, options, CmConnection.Get());
        }

        /// <summary>
        /// Diffs src against dst under a not-loaded root mount point built for repInfo, with paths
        /// not kept relative to the mount.
        /// </summary>
        public List<ClientDiff> Diff(
            RepositoryInfo repInfo,
            long src,
            long dst,
            DiffModifiers options,
            IItemHandlerProvider itemHandlerProvider)
        {
            // ExtendedMergeInfo is kept only when dst is a direct child of src, or src is the
            // parent changeset of dst's branch. For example, with src=10 and dst=11 whose ParentId
            // is 10, the flag stays; with src=3 and dst=11 on a branch that starts from changeset
            // 8, it is removed.
            if (IsExtendedMergeDiff(options) &&
                !IsBranchOrChangesetDiff(repInfo, itemHandlerProvider, src, dst))
            {
                options = FilterExtendedMergeOption(options);
            }

            return DiffWithKeepMountRelativePathOption(
                MountPointWithPath.BuildNotLoadedRootMountPoint(repInfo),
                repInfo,
                itemHandlerProvider,
                src,
                dst,
                options,
                false);
        }

        /// <summary>
        /// Uses a not-loaded root mount point for repInfo and the connection's item handler
        /// provider.
        /// </summary>
        public List<ClientDiff> GetBranchWithoutMergeDifferences(
            RepositoryInfo repInfo,
            BranchInfo brInfo,
            List<ClientDiff> diffs,
            ProgressStatus progress)
        {
            return GetBranchWithoutMergeDifferences(
                MountPointWithPath.BuildNotLoadedRootMountPoint(repInfo),
                brInfo,
                diffs,
                progress,
                CmConnection.Get());
        }

        /// <summary>
        /// Returns null if progress is cancelled at any checkpoint. Returns the caller's own list
        /// when no changesets were merged in from other branches. Otherwise returns a new list
        /// without the diffs that merged changesets reproduce. Each ClientDiff in the result is one
        /// of the input objects.
        /// </summary>
        public List<ClientDiff> GetBranchWithoutMergeDifferences(
            MountPointWithPath mount,
            BranchInfo brInfo,
            List<ClientDiff> diffs,
            ProgressStatus progress,
            IItemHandlerProvider itemHandlerProvider)
        {
            // Posted before the merge query, so the user sees a status while the server runs it.
            NotifyCalculatingMerges(mount, brInfo, progress);

            IList<ChangesetInfo> mergesTobrDstChangesets = GetMergesToBranchDstChangesets(
                mount, brInfo, itemHandlerProvider);

            if (IsCancelled(progress))
                return null;

            // Null means the query found no merges into the branch; an empty list means every
            // merge came from the branch itself.
            if (mergesTobrDstChangesets == null ||
                 mergesTobrDstChangesets.Count == 0)
            {
                NotifyCompleteProgress(progress);
                return diffs;
            }

            // Sets the total work to the changeset count, so each NotifyProgressChangeset call
            // advances the progress by one unit.
            NotifyTotalProgress(mergesTobrDstChangesets.Count, progress);

            // Holds, for each mount point id, the branch id whose revisions count as the branch's
            // own: brInfo.Id for the given mount, and for nested mounts the branch of the
            // changeset a writable xlink points to.
            Dictionary<MountPointId, long> brIdByMountPoint =
                new Dictionary<MountPointId, long>();

            DifferencesFinder diffFinder = new DifferencesFinder();

            FillBranchDifferencesInfo(
                mount, brInfo, diffs,
                brIdByMountPoint, diffFinder,
                itemHandlerProvider);

            // The copy keeps removals from touching the caller's list. diffFinder is updated
            // alongside it, so a branch diff removed for one changeset cannot be matched again by
            // a later one.
            List<ClientDiff> cleanDiffs = new List<ClientDiff>(diffs);

            foreach (ChangesetInfo csInfo in mergesTobrDstChangesets)
            {
                if (IsCancelled(progress))
                    return null;

                FilterChangesetDifferences(
                    mount, brIdByMountPoint, diffFinder, csInfo,
                    cleanDiffs, progress);

                if (IsCancelled(progress))
                    return null;

                // Reported only after the changeset's filtering has finished and a cancellation
                // check has passed.
                NotifyProgressChangeset(mount, csInfo, progress);
            }

            NotifyCompleteProgress(progress);

            return cleanDiffs;
        }

        /// <summary>
        /// Uses the connection's item handler provider, and prepends the mount path to each diff
        /// path unless the mount is the root.
        /// </summary>
        public List<ClientDiff> Diff(
            MountPointWithPath mount,
            long src,
            long dst,
            DiffModifiers options)
        {
            return DiffWithKeepMountRelativePathOption(mount, src, dst, options, false);
        }

        public List<ClientDiff> DiffWithKeepMountRelativePathOption(
            MountPointWithPath mount,
            long src,
            long dst,
            DiffModifiers options,
            bool bKeepMountRelativePath)
        {
            return DiffWithKeepMountRelativePathOption(
                mount, CmConnection.Get(), src, dst, options, bKeepMountRelativePath);
        }

        /// <summary>
        /// Resolves the repository from the mount's repository spec before diffing.
        /// </summary>
        List<ClientDiff> DiffWithKeepMountRelativePathOption(
            MountPointWithPath mount,
            IItemHandlerProvider itemHandlerProvider,
            long src,
            long dst,
            DiffModifiers options,
            bool bKeepMountRelativePath)
        {
            RepositoryInfo repInfo = RepositorySpecResolverProvider.
                Get().GetRepInfo(mount.RepSpec);

            return DiffWithKeepMountRelativePathOption(
                mount, repInfo, itemHandlerProvider,
                src, dst, options, bKeepMountRelativePath);
        }

        List<ClientDiff> DiffWithKeepMountRelativePathOption(
            MountPointWithPath mount,
            RepositoryInfo repInfo,
            IItemHandlerProvider itemHandlerProvider,
            long src,
            long dst,
            DiffModifiers options,
            bool bKeepMountRelativePath)
        {
            // The server computes the raw differences; everything after this point is done on the
            // client.
            DiffResult result = itemHandlerProvider.GetItemHandler(repInfo.Server).Diff(
                repInfo.Id, src, dst, options);

            return GetClientDiffs(mount, repInfo, src, dst, result,
                options, bKeepMountRelativePath, itemHandlerProvider);
        }

        List<ClientDiff> GetClientDiffs(
            MountPointWithPath mount,
            RepositoryInfo repInfo,
            long src,
            long dst,
            DiffResult diffResult,
            DiffModifiers options,
            bool bKeepMountRelativePath,
            IItemHandlerProvider itemHandlerProvider)
        {
            // The mapping is built from the merge changes in the server result, and it supplies
            // each diff's merge information.
            RevisionMerge[] revisionMerges = diffResult.MergeChanges;

            DiffMergeMapping diffMergeMapping = DiffMergeMappingBuilder.
                Build(repInfo.Id, src, dst,
                revisionMerges, itemHandlerProvider.GetItemHandler(repInfo.Server));

            List<ClientDiff> result = new List<ClientDiff>();

            foreach (Difference diff in diffResult.Diffs)
            {
                // The mount path is appended to the Difference object itself. Any later use of
                // this diff, including ExpandXlinkDiff, therefore sees the prefixed path.
                if (!bKeepMountRelativePath &&
                    !mount.IsRoot)
                    diff.AppendPath(mount.MountPath);

                ItemDiffMerge mergeInfo = diffMergeMapping.GetMergeInfo(diff);
                result.Add(new ClientDiff(mount, diff, mergeInfo));

                // Only xlink diffs that are not additions and whose content changed are expanded.
                // Their expanded entries are added right after the xlink's own entry.
                if (!(diff is DiffXlinkChanged) ||
                    diff.Status == Difference.DiffNodeStatus.Added)
                    continue;

                //a deleted/moved calue or a writable value
                if (!diff.IsContentChanged)
                    //fsprotection is already processed for the parent mount diff
                    continue;

                // Goes back into DiffWithKeepMountRelativePathOption or SubtreeDiff, which end
                // here again, so xlinks nested inside the target repository are expanded as well.
                result.AddRange(ExpandXlinkDiff(
                    mount, diff as DiffXlinkChanged,
                    options, bKeepMountRelativePath, itemHandlerProvider));
            }

            return result;
        }

        /// <summary>
        /// A null progress means the operation cannot be cancelled.
        /// </summary>
        bool IsCancelled(
            ProgressStatus progress)
        {
            if (progress == null)
                return false;

            return progress.IsCancelled();
        }

        /// <summary>
        /// Like the other Notify methods, it does nothing at all when progress is null, including
        /// the raw notification.
        /// </summary>
        void NotifyCompleteProgress(
            ProgressStatus progress)
        {
            if (progress == null)
                return;

            string message = BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.CleanDiffNotifyFinish);

            progress.CompleteWork(message);

            NotifyRawMessage(message, CLEAN_FINISH, message);
        }

        void NotifyCalculatingMerges(
            MountPointWithPath mount,
            BranchInfo brInfo,
            ProgressStatus progress)
        {
            if (progress == null)
                return;

            // The format arguments are the branch name, the repository name and the display form
            // of the server.
            string message = string.Format(
                BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.CleanDiffCalcMerges),
                brInfo.Name,
                mount.RepSpec.Name,
                ResolveServer.ToDisplayString(mount.RepSpec.Server));

            progress.SetStatusMessage(message);
            // The raw message carries the key, then the same three values, then the formatted
            // text, so listeners can read the fields without parsing the text.
            NotifyRawMessage(message,
                false,
                CLEAN_CALCULATE_MERGES_KEY,
                brInfo.Name,
                mount.RepSpec.Name,
                ResolveServer.ToDisplayString(mount.RepSpec.Server),
                message);
        }

        void NotifyTotalProgress(
            int totalCsets,
            ProgressStatus progress)
        {
            if (progress == null)
                return;

            string message = string.Format(
                BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.CleanDiffNotifyTotal),
                totalCsets);

            progress.SetStatusMessage(message);
            progress.SetTotalWork(totalCsets);

            NotifyRawMessage(message, CLEAN_TOTAL_MERGES_KEY, totalCsets, message);
        }

        void NotifyProgressChangeset(
            MountPointWithPath mount,
            ChangesetInfo csInfo,
            ProgressStatus progress)
        {
            if (progress == null)
                return;

            string message = string.Format(
                BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.CleanDiffProcessCset),
                    csInfo.ChangesetId,
                    mount.RepSpec.Name,
                    ResolveServer.ToDisplayString(mount.RepSpec.Server));

            // The increment comes before the progress info is read, so the reported rate includes
            // this changeset.
            progress.IncremetWorkDoneWithMessage(message);

            ProgressStatus.ProgressInfo info = progress.GetProgressInfo();
            double rate = info.GetRateDonePerunit();

            // The "0.##%" format multiplies by 100. For example, a rate of 0.75 prints as "75%",
            // and 1/3 prints as "33.33%".
            NotifyRawMessage(string.Format(
                 "{0} ({1:0.##%})", info.Message, rate),
                 CLEAN_PROCESS_CSET_KEY,
                 info.WorkDone,
                 info.TotalWork,
                 rate,
                 csInfo.ChangesetId,
                 mount.RepSpec.Name,
                 ResolveServer.ToDisplayString(mount.RepSpec.Server),
                 message);
        }

        /// <summary>
        /// Diffs the xlink's target repository between the base xlink changeset and the new xlink
        /// changeset, under a mount built for that xlink. Any exception is logged and an empty
        /// result returned, so one failing xlink does not abort the parent diff.
        /// </summary>
        List<ClientDiff> ExpandXlinkDiff(
            MountPointWithPath parentMount,
            DiffXlinkChanged xlinkDiff,
            DiffModifiers options,
            bool bKeepMountRelativePath,
            IItemHandlerProvider itemHandlerProvider)
        {
            try
            {
                RepositoryInfo repInfo = XlinkResolver.Get().
                    GetRepositoryInfo(xlinkDiff.Xlink, parentMount.RepSpec);

                if (repInfo == null)
                    // if xlink is to a repository thar user doesnt have access to
                    // ignore it
                    return EMPTYLIST;

                //3.8 fix RepSpec based on the Xlink
                ClientXlink cliXlinkNew = XlinkResolver.Get().ConvertXlinkToClientXlink(
                    xlinkDiff.Xlink, parentMount.RepSpec);
                // Both xlinks are resolved against the parent repository spec, and their
                // ChangesetId and Root values drive the diff below.
                ClientXlink cliXlinkBase = XlinkResolver.Get().ConvertXlinkToClientXlink(
                    xlinkDiff.BaseXlink, parentMount.RepSpec);

                // Writes the converted xlinks back onto the difference. The code below reads them
                // through xlinkDiff.Xlink and the local variables.
                xlinkDiff.Xlink = cliXlinkNew;
                xlinkDiff.BaseXlink = cliXlinkBase;
                //ENDfix

                string path =  bKeepMountRelativePath
                    ? parentMount.GetFullCmPath(xlinkDiff.Path)
                    : xlinkDiff.Path;

                // The mount id combines the xlink GUID with the parent mount id. The same xlink
                // reached through different parents therefore gets different mount ids, which
                // keeps DifferencesFinder buckets apart.
                MountPointWithPath xlinkMount = new MountPointWithPath(
                    MountPointId.BuildForXlink(
                        xlinkDiff.Xlink.GUID, parentMount.Id),
                    XlinkResolver.Get().GetValidRepositorySpec(
                        xlinkDiff.Xlink,
                        parentMount.RepSpec),
                    path);

                // An xlink rooted at "/" diffs the full tree; any other root is limited to that
                // subtree.
                if (cliXlinkNew.Root == "/")
                    return DiffWithKeepMountRelativePathOption(
                        xlinkMount,
                        itemHandlerProvider,
                        cliXlinkBase.ChangesetId,
                        cliXlinkNew.ChangesetId,
                        options,
                        bKeepMountRelativePath);

                // Partial xlinks need the server's SubtreeDiff. An unsupported server raises an
                // exception that the catch below logs.
                return SubtreeDiff(
                    xlinkMount,
                    cliXlinkBase.ChangesetId,
                    cliXlinkNew.ChangesetId,
                    cliXlinkNew.Root,
                    options,
                    bKeepMountRelativePath,
                    itemHandlerProvider);
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, not its stack trace.
                mLog.ErrorFormat(
                    "Error happened trying to expand xlink diff {0} {1}\n{2}",
                    xlinkDiff.Path,
                    XlinkSpecGenerator.GetSpec(xlinkDiff.Xlink),
                    ex.Message);

                return EMPTYLIST;
            }
        }

        /// <summary>
        /// Resolves the repository from the mount and converts the subtree result in the same way
        /// as a full diff.
        /// </summary>
        List<ClientDiff> SubtreeDiff(
            MountPointWithPath mount,
            long src,
            long dst,
            string root,
            DiffModifiers options,
            bool bKeepMountRelativePath,
            IItemHandlerProvider itemHandlerProvider)
        {
            // The repository comes from the xlink mount's spec, not from the parent repository.
            RepositoryInfo repInfo = RepositorySpecResolverProvider.
                Get().GetRepInfo(mount.RepSpec);

            DiffResult diffResult = GetSubtreeDiffs(
                src,
                dst,
                root,
                options,
                repInfo,
                itemHandlerProvider);

            return GetClientDiffs(
                mount,
                repInfo,
                src,
                dst,
                diffResult,
                options,
                bKeepMountRelativePath,
                itemHandlerProvider);
        }

        /// <summary>
        /// Turns a server's "method not supported" error into an upgrade message. Every other
        /// exception is rethrown unchanged, keeping its stack trace.
        /// </summary>
        static DiffResult GetSubtreeDiffs(
           long src,
           long dst,
           string root,
           DiffModifiers options,
           RepositoryInfo repInfo,
           IItemHandlerProvider itemHandlerProvider)
        {
            try
            {
                return itemHandlerProvider.GetItemHandler(repInfo.Server).SubtreeDiff(
                    repInfo.Id, src, dst, root, options);
            }
            catch (Exception ex)
            {
                if (NotSupportedMethod.IsNotSupportedMethodError(ex))
                {
                    throw new Exception(string.Format(
                        "The current version of the server '{0}' " +
                        "doesn't support the partial readonly xlinks. " +
                        "Please upgrade the server.",
                        ResolveServer.ToDisplayString(repInfo.Server)));
                }

                throw;
            }
        }

        /// <summary>
        /// Returns the destination changesets of merges into brInfo from other branches, listed
        /// once each, or null when the query finds no merges.
        /// </summary>
        IList<ChangesetInfo> GetMergesToBranchDstChangesets(
            MountPointWithPath mount,
            BranchInfo brInfo,
            IItemHandlerProvider itemHandlerProvider)
        {
            RepositoryInfo repInfo = RepositorySpecResolverProvider.
                Get().GetRepInfo(mount.RepSpec);

            // Matches merge links whose destination branch field equals the branch id.
            Predicate predicate = new Predicate(
                "=", brInfo.Id);

            predicate.FieldType = EnumQueryAttributeType.MergeDstBranch;
            predicate.FieldName = "dstbranch";

            Query query = new Query();
            query.ObjectType = EnumQueryObjectType.Merge;
            query.Conditions = predicate;

            // The query result is cast to IList, and its elements are read as
            // MergeLinkRealizationInfo below.
            IList mergesTobrDstChangesets = (IList) itemHandlerProvider.GetItemHandler(repInfo.Server)
                .ExecuteSimpleQuery(repInfo.Id, query);

            if (mergesTobrDstChangesets == null ||
                mergesTobrDstChangesets.Count == 0)
                return null;

            IList<ChangesetInfo> result = new List<ChangesetInfo>();

            foreach (MergeLinkRealizationInfo mLink in mergesTobrDstChangesets)
            {
                // Merges whose source changeset is on the same branch are skipped, since they
                // bring in nothing from elsewhere.
                if (((ChangesetInfo)(object)mLink.SourceObject).BranchId == brInfo.Id)
                    continue;

                ChangesetInfo csInfo = (ChangesetInfo)(object)mLink.DestinationObject;

                // A changeset that is the destination of several merges is kept only once,
                // according to ChangesetInfo's Contains check. For example, two merges from
                // different branches into changeset 42 still yield a single entry.
                if (result.Contains(csInfo))
                    continue;

                result.Add(csInfo);
            }

            return result;
        }

        /// <summary>
        /// Puts every branch diff into diffFinder and fills brIdByMountPoint. The given mount goes
        /// first, so xlink diffs that belong to it never override brInfo.Id. After that, the first
        /// writable xlink seen for a mount sets that mount's branch.
        /// </summary>
        void FillBranchDifferencesInfo(
            MountPointWithPath mount,
            BranchInfo brInfo,
            List<ClientDiff> diffs,
            Dictionary<MountPointId, long> brIdByMountPoint,
            DifferencesFinder diffFinder,
            IItemHandlerProvider itemHandlerProvider)
        {
            brIdByMountPoint.Add(mount.Id, brInfo.Id);

            foreach (ClientDiff diff in diffs)
            {
                diffFinder.AddDifference(diff);

                // Deleted and moved diffs are indexed but never consulted for branch ids.
                if (diff.Diff.Status == Difference.DiffNodeStatus.Deleted ||
                    diff.Diff.Status == Difference.DiffNodeStatus.Moved)
                    continue;

                DiffXlinkChanged csDiff = diff.Diff as DiffXlinkChanged;

                if (csDiff == null)
                    continue;

                // Read-only xlinks get no branch entry. Revision checks on their mount then use
                // -1, as returned by GetBranchIdForDiff.
                if (!csDiff.Xlink.Writable)
                    continue;

                if (brIdByMountPoint.ContainsKey(diff.Mount.Id))
                    continue;

                RepositoryInfo repInfo = XlinkResolver.Get().GetRepositoryInfo(
                    csDiff.Xlink, diff.Mount.RepSpec);

                // A null result means the target repository could not be resolved, so the mount is
                // left unmapped.
                if (repInfo == null)
                    continue;

                IItemHandler itemHandler = itemHandlerProvider.GetItemHandler(repInfo.Server);
                ChangesetInfo csInfo = itemHandler.GetChangesetInfo(
                    repInfo.Id, csDiff.Xlink.ChangesetGuid);

                if (csInfo == null)
                    continue;

                brIdByMountPoint.Add(diff.Mount.Id, csInfo.BranchId);
            }
        }

        /// <summary>
        /// Diffs the merged changeset against its parent under the same mount, with no modifiers.
        /// Each resulting diff that reproduces a branch diff removes that branch diff from both
        /// diffFinder and cleanDiffs.
        /// </summary>
        void FilterChangesetDifferences(
            MountPointWithPath mount,
            Dictionary<MountPointId, long> brIdByMountPoint,
            DifferencesFinder diffFinder,
            ChangesetInfo csInfo,
            List<ClientDiff> cleanDiffs,
            ProgressStatus progress)
        {
            // This overload uses the connection's item handler provider, not the one passed to
            // GetBranchWithoutMergeDifferences.
            List<ClientDiff> csDiffs = Diff(
                mount,
                csInfo.ParentId,
                csInfo.ChangesetId,
                DiffModifiers.None);

            if (csDiffs == null ||
                csDiffs.Count == 0)
                return;

            for (int i = csDiffs.Count - 1; i >= 0; i--)
            {
                if (IsCancelled(progress))
                    return;

                ClientDiff csDiff = csDiffs[i];

                // A candidate must share the mount id, status and item id; anything else is not
                // considered at all.
                ClientDiff brDiff = diffFinder.FindDiffByRepStatusAndItem(csDiff);

                if (brDiff == null)
                    continue;

                // Returns -1 for unmapped mounts. With -1, the revision branch comparison in
                // AreRevisionPreviouslyChangedOnBranch fails for real branch ids.
                long brId = GetBranchIdForDiff(csDiff, brIdByMountPoint);

                if (!IsSameChange(
                     csDiff.Diff, brDiff.Diff, brId))
                    continue;

                diffFinder.RemoveDiff(brDiff);
                cleanDiffs.Remove(brDiff);
            }
        }

        /// <summary>
        /// True only when the ExtendedMergeInfo bit is set.
        /// </summary>
        bool IsExtendedMergeDiff(DiffModifiers options)
        {
            return (options & DiffModifiers.ExtendedMergeInfo)
                == DiffModifiers.ExtendedMergeInfo;
        }

        /// <summary>
        /// XOR clears the bit only because callers have already checked that it is set. For
        /// example, X|ExtendedMergeInfo becomes X.
        /// </summary>
        DiffModifiers FilterExtendedMergeOption(DiffModifiers options)
        {
            return options ^ DiffModifiers.ExtendedMergeInfo;
        }

        /// <summary>
        /// Returns true when dst is a direct child of src, or when src is the parent changeset of
        /// dst's branch. Returns false when either changeset lookup returns null.
        /// </summary>
        bool IsBranchOrChangesetDiff(
            RepositoryInfo repInfo,
            IItemHandlerProvider itemHandlerProvider,
            long srcCsetId,
            long dstCsetId)
        {
            IItemHandler handler = itemHandlerProvider.GetItemHandler(repInfo.Server);
            ChangesetInfo csInfo = handler.GetChangesetInfo(repInfo.Id, dstCsetId);

            if (csInfo == null)
                return false;

            if (csInfo.ParentId == srcCsetId)
                return true;

            ChangesetInfo brParentCsInfo = handler.GetParentChangesetForBranch(
                repInfo.Id, csInfo.BranchId);

            if (brParentCsInfo == null)
                return false;

            return brParentCsInfo.ChangesetId == srcCsetId;
        }

        long GetBranchIdForDiff(
            ClientDiff csDiff,
            Dictionary<MountPointId, long> brIdByMountPoint)
        {
            long result;
            if (brIdByMountPoint.TryGetValue(csDiff.Mount.Id, out result))
                return result;

            return -1;
        }

        /// <summary>
        /// The case is chosen by the changeset diff's status; both diffs already share that status
        /// through the DifferencesFinder lookup.
        /// </summary>
        bool IsSameChange(Difference csDiff, Difference brDiff, long brId)
        {
            switch (csDiff.Status)
            {
                case Difference.DiffNodeStatus.Added:
                    return IsSameAdd(csDiff, brDiff);

                case Difference.DiffNodeStatus.Changed:
                    return IsSameChanged(csDiff, brDiff, brId);

                case Difference.DiffNodeStatus.Deleted:
                    //if an item is deleted is not possible to know if the
                    //delete was branch or changeset specific so no matter if the
                    //other delete is performed on the same element on the branch
                    //it has to match
                    return true;

                case Difference.DiffNodeStatus.Moved:
                    return IsSameMove(csDiff as DiffMoved, brDiff as DiffMoved);

                // Any other status throws NotSupportedException, which escapes
                // GetBranchWithoutMergeDifferences uncaught.
                default:
                    throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Two adds match only when they share the parent item and have equal protection and
        /// content changes.
        /// </summary>
        bool IsSameAdd(
            Difference csDiff,
            Difference brDiff)
        {
            if (!csDiff.ParentItemId.Equals(brDiff.ParentItemId))
            {
                return false;
            }

            if (!IsSameFSProtectionChange(csDiff, brDiff))
                return false;

            if (!IsSameContentChange(csDiff, brDiff))
                return false;

            return true;
        }

        /// <summary>
        /// Two changes match when their protection and content changes are equal, unless the branch
        /// had already changed the item before the merge.
        /// </summary>
        bool IsSameChanged(
            Difference csDiff,
            Difference brDiff,
            long brId)
        {
            if (!IsSameFSProtectionChange(csDiff, brDiff))
                return false;

            if (!IsSameContentChange(csDiff, brDiff))
                return false;

            if (IsPreviouslyChangedOnBranch(csDiff, brDiff, brId))
                //Example:
                //changeset is a detour that modifies back to base
                //"/foo/MyFile.cs#/main/br2/br33/br/main/1"
                return false;

            return true;
        }

        /// <summary>
        /// Picks the test by the kind of change. With no content change on either side, base
        /// protections are compared; a changeset diff without RevInfo is treated as an xlink;
        /// otherwise revision branches are checked.
        /// </summary>
        bool IsPreviouslyChangedOnBranch(
            Difference csDiff,
            Difference brDiff,
            long brId)
        {
            if (!brDiff.IsContentChanged &&
                !csDiff.IsContentChanged)
            {
                return AreFsProtectionPreviouslyChangedOnBranch(csDiff, brDiff);
            }

            if (csDiff.RevInfo == null)
            {
                return AreXlinkPreviouslyChangedOnBranch(
                    csDiff as DiffXlinkChanged, brDiff as DiffXlinkChanged);
            }

            return AreRevisionPreviouslyChangedOnBranch(csDiff, brDiff, brId);
        }

        /// <summary>
        /// Differing base protections mean the two diffs started from different states.
        /// </summary>
        bool AreFsProtectionPreviouslyChangedOnBranch(
            Difference csDiff,
            Difference brDiff)
        {
            return csDiff.BaseItemFSProtection != brDiff.BaseItemFSProtection;
        }

        /// <summary>
        /// A missing base xlink on either side counts as not previously changed.
        /// </summary>
        bool AreXlinkPreviouslyChangedOnBranch(
            DiffXlinkChanged csDiff,
            DiffXlinkChanged brDiff)
        {
            if (csDiff.BaseXlink == null || brDiff.BaseXlink == null)
                return false;
            return !IsSameXlink(csDiff.BaseXlink, brDiff.BaseXlink);
        }

        /// <summary>
        /// True only when both the base revision and the new revision of the changeset diff are on
        /// brId. For example, with brId=7, base on branch 7 and new revision on branch 7, the
        /// result is true and the branch diff is kept. With the base on branch 3, the result is
        /// false.
        /// </summary>
        bool AreRevisionPreviouslyChangedOnBranch(
            Difference csDiff,
            Difference brDiff,
            long brId)
        {
            if (csDiff.Base == null)
                return false;

            if (csDiff.Base.BranchId != brId)
            {
                return false;
            }

            return csDiff.RevInfo.BranchId == brId;
        }

        /// <summary>
        /// Both sides must agree on whether protection changed, and if it did, on the new
        /// protection value.
        /// </summary>
        bool IsSameFSProtectionChange(
            Difference csDiff,
            Difference brDiff)
        {
            if (csDiff.IsItemFSProtectionChanged != brDiff.IsItemFSProtectionChanged)
            {
                return false;
            }

            if (!csDiff.IsItemFSProtectionChanged)
                return true;

            return (csDiff.ItemFSProtection == brDiff.ItemFSProtection);
        }

        /// <summary>
        /// Both sides must agree on whether content changed. A changed content is compared as an
        /// xlink when RevInfo is null, and as a revision otherwise.
        /// </summary>
        bool IsSameContentChange(
            Difference csDiff,
            Difference brDiff)
        {
            if (csDiff.IsContentChanged != brDiff.IsContentChanged)
                return false;

            if (!csDiff.IsContentChanged)
                return true;

            if (csDiff.RevInfo == null) {
                return IsSameXlinkContentChange(
                    csDiff as DiffXlinkChanged, brDiff as DiffXlinkChanged);
            }

            return IsSameRevContentChange(csDiff, brDiff);
        }

        /// <summary>
        /// The casts give null for non-xlink diffs, which makes the comparison fail.
        /// </summary>
        bool IsSameXlinkContentChange(
            DiffXlinkChanged csDiff,
            DiffXlinkChanged brDiff)
        {
            if (csDiff == null || brDiff == null)
                return false;

            if (csDiff.Xlink == null || brDiff.Xlink == null)
                return false;

            return IsSameXlink(csDiff.Xlink, brDiff.Xlink);
        }

        /// <summary>
        /// Xlinks match when their GUID, target changeset, writability and relative flags are
        /// equal. If both flags are set, that is enough. Otherwise the repository name is compared
        /// unless the repository is relative, and the server unless the server is relative. For
        /// example, RelativeServer=true with RelativeRepository=false compares only the names.
        /// </summary>
        internal static bool IsSameXlink(Xlink csXlink, Xlink brXlink)
        {
            if (!csXlink.GUID.Equals(brXlink.GUID))
                return false;

            if (!csXlink.ChangesetGuid.Equals(brXlink.ChangesetGuid))
                return false;

            if (csXlink.Writable != brXlink.Writable)
                return false;

            if (csXlink.RelativeServer != brXlink.RelativeServer)
                return false;

            if (csXlink.RelativeRepository != brXlink.RelativeRepository)
                return false;

            if (csXlink.RelativeRepository && csXlink.RelativeServer)
            {
                return true;
            }

            // A missing spec on the changeset side matches only a missing spec on the branch side.
            if (csXlink.RepSpec == null)
            {
                return brXlink.RepSpec == null;
            }

            // A spec on one side never matches a missing spec on the other.
            if (brXlink.RepSpec == null)
                return false;

            if (!csXlink.RelativeRepository &&
                !csXlink.RepSpec.Name.Equals(brXlink.RepSpec.Name))
            {
                return false;
            }

            if (csXlink.RelativeServer)
            {
                return true;
            }

            return csXlink.RepSpec.Server.Equals(brXlink.RepSpec.Server);
        }

        /// <summary>
        /// Revisions match by id and content hash; a missing RevInfo on either side never matches.
        /// </summary>
        bool IsSameRevContentChange(
            Difference csDiff,
            Difference brDiff)
        {
            if (csDiff.RevInfo == null || brDiff.RevInfo == null)
                return false;

            if (csDiff.RevInfo.Id != brDiff.RevInfo.Id)
                return false;

            return csDiff.RevInfo.Hash.Equals(brDiff.RevInfo.Hash);
        }

        /// <summary>
        /// Moves match by source and destination parent items and by the final names of both paths.
        /// Full paths are not compared, so /a/x.c→/b/y.c matches /r/a/x.c→/r/b/y.c when the parent
        /// item ids are equal.
        /// </summary>
        bool IsSameMove(
            DiffMoved csDiff,
            DiffMoved brDiff)
        {
            if (csDiff == null || brDiff == null)
                return false;

            if (!csDiff.DstParentItemId.Equals(brDiff.DstParentItemId))
                return false;

            if (!csDiff.SrcParentItemId.Equals(brDiff.SrcParentItemId))
                return false;

            if (!MergePathOperations.GetName(csDiff.DstPath).Equals(
                    MergePathOperations.GetName(brDiff.DstPath)))
            {
                return false;
            }

            return MergePathOperations.GetName(csDiff.SrcPath).Equals(
                MergePathOperations.GetName(brDiff.SrcPath));
        }

        /// <summary>
        /// Three-level index from mount id to status to item id to ClientDiff. For a given mount,
        /// status and item, only the first diff added is kept.
        /// </summary>
        class DifferencesFinder
        {
            internal DifferencesFinder()
            {
                mDiffsByMount = new Dictionary<
                    MountPointId, Dictionary<Difference.DiffNodeStatus,
                    Dictionary<object, ClientDiff>>>();
            }

            internal void AddDifference(ClientDiff diff)
            {
                Dictionary<object, ClientDiff> statusDiffs = GetStatusDifferencesForRep(diff);

                if (statusDiffs.ContainsKey(diff.Diff.ItemId))
                    return;

                statusDiffs.Add(diff.Diff.ItemId, diff);
            }

            internal void RemoveDiff(ClientDiff diff)
            {
                Dictionary<object, ClientDiff> statusDiffs = GetStatusDifferencesForRep(diff);

                statusDiffs.Remove(diff.Diff.ItemId);
            }

            internal ClientDiff FindDiffByRepStatusAndItem(ClientDiff diff)
            {
                Dictionary<object, ClientDiff> statusDiffs = GetStatusDifferencesForRep(diff);

                ClientDiff result;
                if (statusDiffs.TryGetValue(diff.Diff.ItemId, out result))
                {
                    return result;
                }

                return null;
            }

            /// <summary>
            /// Creates any missing level on demand, so lookups and removals can leave empty
            /// dictionaries behind.
            /// </summary>
            Dictionary<object, ClientDiff> GetStatusDifferencesForRep(ClientDiff diff)
            {
                Dictionary<Difference.DiffNodeStatus,
                    Dictionary<object, ClientDiff>> diffsByStatus;

                if (!mDiffsByMount.TryGetValue(diff.Mount.Id, out diffsByStatus))
                {
                    diffsByStatus = new Dictionary<Difference.DiffNodeStatus,
                        Dictionary<object, ClientDiff>>();

                    mDiffsByMount.Add(diff.Mount.Id, diffsByStatus);
                }

                Dictionary<object, ClientDiff> statusDiffs;

                if (!diffsByStatus.TryGetValue(diff.Diff.Status, out statusDiffs))
                {
                    statusDiffs = new Dictionary<object, ClientDiff>();
                    diffsByStatus.Add(diff.Diff.Status, statusDiffs);
                }

                return statusDiffs;
            }

            Dictionary<MountPointId, Dictionary<Difference.DiffNodeStatus,
                Dictionary<object, ClientDiff>>> mDiffsByMount;
        }

        /// <summary>
        /// Shared logger, used to record failed xlink expansions.
        /// </summary>
        static readonly ILog mLog = LogManager.GetLogger("Diff");
        /// <summary>
        /// List instance returned by ExpandXlinkDiff whenever an xlink is skipped or fails; callers
        /// only copy its contents through AddRange.
        /// </summary>
        List<ClientDiff> EMPTYLIST = new List<ClientDiff>();
    }
}
