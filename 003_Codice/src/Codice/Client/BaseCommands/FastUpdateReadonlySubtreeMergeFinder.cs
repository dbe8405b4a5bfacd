/*
 * Builds a merge result for an xlinked subtree without running a full merge. It asks the server
 * for a diff under a root path between the merge source's destination and source changesets, then
 * places each difference into the lists of a MergeTreeResult. The ancestor is taken straight from
 * the merge source rather than computed. Each writable xlink found in the diff gets its own nested
 * merge through the supplied merge finder and is recorded as a writable xlink conflict.
 */
using Codice.Client.Commands.Merge;
using Codice.Client.Common.Xlinks;
using Codice.CM.Common;
using Codice.CM.Common.Merge;

// This only finds conflicts for readonly contents
// This finder is not prepared to find conflicts that occur in the contents / metadata of an item!

namespace Codice.Client.BaseCommands
{
    internal static class FastUpdateReadonlySubtreeMergeFinder
    {
        /// <summary>
        /// The returned result always has status AncestorCalculated and exactly one ancestor, the
        /// one given by the merge source.
        /// </summary>
        internal static MergeResult FindMerge(
            WorkspaceInfo wkInfo,
            MergeSource xlinkMergeSource,
            string rootPath,
            FastUpdateCmdImpl.IConnectionProvider connectionProvider,
            FastUpdateCmdImpl.IMergeFinder mergeFinder)
        {
            // Passes the destination changeset before the source one, restricts the diff to
            // rootPath and asks for secured trees.
            DiffResult diffResult = connectionProvider.GetItemHandler(
                xlinkMergeSource.repInfo.Server).SubtreeDiff(
                    xlinkMergeSource.repInfo.Id,
                    xlinkMergeSource.dstCsetId,
                    xlinkMergeSource.srcCsetId,
                    rootPath,
                    DiffModifiers.UseSecuredTrees);

            MergeResult result = new MergeResult();
            result.AncestorCsetIds = new long[] { xlinkMergeSource.ancestorCsetId };
            result.ResultStatus = MergeResultStatus.AncestorCalculated;

            result.ResultConflicts = ConvertDiffResultToMergeResult(
                wkInfo,
                xlinkMergeSource, 
                diffResult, 
                mergeFinder);
            return result;
        }

        static MergeTreeResult ConvertDiffResultToMergeResult(
            WorkspaceInfo wkInfo,
            MergeSource xlinkMergeSource, 
            DiffResult diffs,
            FastUpdateCmdImpl.IMergeFinder mergeFinder)
        {
            MergeTreeResult mergeResult = new MergeTreeResult();

            // A null diff result or a null list of diffs gives an empty tree result; statuses
            // other than the four handled below are skipped.
            if ((diffs == null) || (diffs.Diffs == null))
                return mergeResult;

            foreach (Difference diff in diffs.Diffs)
            {
                switch (diff.Status)
                {
                    case Difference.DiffNodeStatus.Moved:
                        mergeResult.MovesToApply.Add((DiffMoved)diff);
                        break;
                    case Difference.DiffNodeStatus.Deleted:
                        // The root itself is never queued for deletion.
                        if (IsRootDiff(diff))
                            break;
                        mergeResult.DeletesToApply.Add((DiffChanged)diff);
                        break;
                    case Difference.DiffNodeStatus.Added:
                        // An added root is not queued as an add, but it is still checked for being
                        // a writable xlink.
                        if (!IsRootDiff(diff)) 
                            mergeResult.AddsToApply.Add((DiffChanged)diff);
                        // An added writable xlink is queued as an add and also becomes a nested
                        // writable xlink conflict.
                        if (!IsWritableDifference(diff))
                            break;
                        mergeResult.WritableXlinkConflicts.Add(BuildWritableXlinkConflict(
                            wkInfo, xlinkMergeSource, (DiffXlinkChanged)diff, mergeFinder));
                        break;
                    case Difference.DiffNodeStatus.Changed:
                        // A changed writable xlink becomes only a nested conflict; it is not also
                        // queued as a protection change or a file modification.
                        if (IsWritableDifference(diff))
                        {
                            mergeResult.WritableXlinkConflicts.Add(BuildWritableXlinkConflict(
                                wkInfo, xlinkMergeSource, (DiffXlinkChanged)diff, mergeFinder));
                            break;
                        }

                        // A change without content change goes to FSProtectionsToApply.
                        if (!diff.IsContentChanged)
                        {
                            mergeResult.FSProtectionsToApply.Add((DiffChanged)diff);
                            break;
                        }

                        // A content change is recorded as a file modified on the source, with null
                        // as the second argument of the conflict.
                        mergeResult.FilesModifiedOnSource.Add(new FileConflict((DiffChanged)diff, null));
                        break;
                }
            }

            return mergeResult;
        }

        /// <summary>
        /// The root is recognised only when both the parent id is -1 and the path is "/".
        /// </summary>
        static bool IsRootDiff(Difference diff)
        {
            return (diff.ParentItemId == -1) && (diff.Path == "/");
        }

        /// <summary>
        /// Only an xlink change with no RevInfo whose xlink is Writable counts; any other
        /// difference returns false.
        /// </summary>
        static bool IsWritableDifference(Difference diff)
        {
            if (diff.RevInfo != null)
                return false;

            DiffXlinkChanged diffXlink = diff as DiffXlinkChanged;

            if (diffXlink == null)
                return false;

            return diffXlink.Xlink.Writable;
        }

        static ClientWritableXlinkConflict BuildWritableXlinkConflict(
            WorkspaceInfo wkInfo,
            MergeSource parentSource,
            DiffXlinkChanged diff,
            FastUpdateCmdImpl.IMergeFinder mergeFinder)
        {
            ClientWritableXlinkConflict result = new ClientWritableXlinkConflict(diff, null);

            MergeSource xlinkSource = new MergeSource();
            xlinkSource.repInfo = XlinkResolver.Get().GetRepositoryInfo(diff.Xlink, parentSource.repInfo);
            // For a newly added xlink the ancestor is changeset 0; otherwise it is the changeset
            // the base xlink resolves to in the xlinked repository.
            xlinkSource.ancestorCsetId = (diff.Status == Difference.DiffNodeStatus.Added) ?
                0 : XlinkResolver.Get().GetChangesetId(xlinkSource.repInfo, diff.BaseXlink);
            xlinkSource.srcCsetId = XlinkResolver.Get().GetChangesetId(xlinkSource.repInfo, diff.Xlink);
            // The destination is set to the ancestor, so the nested merge runs from the ancestor
            // changeset to srcCsetId.
            xlinkSource.dstCsetId = xlinkSource.ancestorCsetId;
            xlinkSource.mergeOptions = parentSource.mergeOptions;

            // The nested merge result is attached to the conflict through Resolve.
            MergeResult mergeResult = mergeFinder.FindMerge(
                wkInfo, xlinkSource);
            result.Resolve(xlinkSource, mergeResult);
            return result;
        }
    }
}
