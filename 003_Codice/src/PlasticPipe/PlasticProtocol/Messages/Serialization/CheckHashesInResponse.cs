/*
 * Rejects a response message with a CmException when any revision hash inside it uses a hash
 * algorithm ranked above the given newest supported one. Each public overload picks the parts of
 * one message type that hold revisions and hands them to private walkers for trees, annotate
 * graphs, difference lists, merge results and query results. All of these walkers end in
 * CheckRevisionInfo and CheckHashInfo. Null containers are skipped rather than reported, and the
 * first offending hash stops the whole walk by throwing.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Tree;
using Codice.Utils;

namespace PlasticPipe.PlasticProtocol.Messages.Serialization
{
    internal static class CheckHashesInResponse
    {
        /// <summary>
        /// The message's revision may be null, in which case CheckRevisionInfo does nothing.
        /// </summary>
        internal static void AssertNoUnsupportedHash(
            RevisionInfoResponseMessage msg,
            HashAlgorithmType newestSupportedHash)
        {
            CheckRevisionInfo(msg.RevisionInfo, newestSupportedHash);
        }

        internal static void AssertNoUnsupportedHash(
            RevisionInfoArrayResponseMessage msg,
            HashAlgorithmType newestSupportedHash)
        {
            if (msg.RevisionInfos == null)
                return;

            // Each revision info in the array is checked, and null entries are skipped inside
            // CheckRevisionInfo.
            foreach (RevisionInfo revInfo in msg.RevisionInfos)
                CheckRevisionInfo(revInfo, newestSupportedHash);
        }

        internal static void AssertNoUnsupportedHash(
            CheckInResultResponseMessage msg,
            HashAlgorithmType newestSupportedHash)
        {
            if (msg.CheckInResult == null)
                return;

            // Only the tree of the check-in result holds revisions to check.
            CheckTreeNode(msg.CheckInResult.Tree, newestSupportedHash);
        }

        internal static void AssertNoUnsupportedHash(
            HistoryBaseArrayResponseMessage msg,
            HashAlgorithmType newestSupportedHash)
        {
            if (msg.History == null)
                return;

            foreach (HistoryBase hb in msg.History)
            {
                // Only HistoryRevision entries carry a hash, so other kinds of history entry are
                // passed over.
                HistoryRevision hr = hb as HistoryRevision;

                if (hr == null)
                    continue;

                CheckHashInfo(hr.Hash, newestSupportedHash);
            }
        }

        internal static void AssertNoUnsupportedHash(
            QueryResultResponseMessage msg,
            HashAlgorithmType newestSupportedHash)
        {
            // How the untyped result is read depends on QueryResultType; see CheckQueryResultItem.
            CheckQueryResultItem(
                msg.QueryResult,
                msg.QueryResultType,
                newestSupportedHash);
        }

        internal static void AssertNoUnsupportedHash(
            QueryResultArrayResponseMessage msg,
            HashAlgorithmType newestSupportedHash)
        {
            if (msg.QueryResults == null)
                return;

            // QueryResultTypes is indexed in step with QueryResults, so it needs at least as many
            // entries, and entry i decides how result i is read.
            for (int i = 0; i < msg.QueryResults.Length; ++i)
            {
                CheckQueryResultItem(msg.QueryResults[i],
                    msg.QueryResultTypes[i],
                    newestSupportedHash);
            }
        }

        internal static void AssertNoUnsupportedHash(
            MergeResultResponseMessage msg,
            HashAlgorithmType newestSupportedHash)
        {
            CheckMergeResult(msg.MergeResult, newestSupportedHash);
        }

        internal static void AssertNoUnsupportedHash(
            MergeToResultResponseMessage msg,
            HashAlgorithmType newestSupportedHash)
        {
            if (msg.MergeToResult == null)
                return;

            // A merge-to result wraps an ordinary MergeResult, so it is checked the same way as
            // MergeResultResponseMessage.
            CheckMergeResult(msg.MergeToResult.MergeResult, newestSupportedHash);
        }

        internal static void AssertNoUnsupportedHash(
            AnnotateNodeResponseMessage msg,
            HashAlgorithmType newestSupportedHash)
        {
            CheckAnnotateNode(msg.Node, newestSupportedHash);
        }

        internal static void AssertNoUnsupportedHash(
            SerializedTreeNodeResponseMessage msg,
            HashAlgorithmType newestSupportedHash)
        {
            CheckTreeNode(msg.TreeNode, newestSupportedHash);
        }

        internal static void AssertNoUnsupportedHash(
            SerializedSelectorContentResponseMessage msg,
            HashAlgorithmType newestSupportedHash)
        {
            if (msg.SelectorContent == null)
                return;

            CheckTreeNode(msg.SelectorContent.Tree, newestSupportedHash);
        }

        internal static void AssertNoUnsupportedHash(
            DiffResultResponseMessage msg,
            HashAlgorithmType newestSupportedHash)
        {
            if (msg.DiffResult == null)
                return;

            CheckDifferenceList(msg.DiffResult.Diffs, newestSupportedHash);
        }

        internal static void AssertNoUnsupportedHash(
            GetBelbenexConnectionMetadataResponseMessage msg,
            HashAlgorithmType newestSupportedHash)
        {
            if (msg.Metadata == null)
                return;

            // The workspace tree and the changed tree are both walked, and CheckTreeNode skips
            // either one if it is null.
            CheckTreeNode(msg.Metadata.WorkspaceTree, newestSupportedHash);
            CheckTreeNode(msg.Metadata.ChangedTree, newestSupportedHash);
        }

        /// <summary>
        /// Every walk ends here: a null revision info is ignored, and any other has its hash
        /// tested.
        /// </summary>
        private static void CheckRevisionInfo(
            RevisionInfo revInfo,
            HashAlgorithmType newestSupportedHash)
        {
            if (revInfo == null)
                return;

            CheckHashInfo(revInfo.Hash, newestSupportedHash);
        }

        private static void CheckHashInfo(
            HashInfo hash,
            HashAlgorithmType newestSupportedHash)
        {
            // The test relies on HashAlgorithmType values rising with each newer algorithm. A hash
            // ranked above the limit belongs to an algorithm the client cannot handle, so the
            // whole response is refused. For example, if the limit is the second enum member, a
            // hash using the third throws, while the first or second passes.
            if (hash.HashAlgorithm > newestSupportedHash)
                throw new CmException("CLIENT_VERSION_TOO_OLD_FOR_HASH_ALGORITHM");
        }

        /// <summary>
        /// Checks the root and then every descendant breadth-first. For a WorkspaceTreeChangedNode
        /// the replaced revision is checked as well.
        /// </summary>
        private static void CheckTreeNode(
            TreeNode node,
            HashAlgorithmType newestSupportedHash)
        {
            if (node == null)
                return;

            CheckRevisionInfo(node.RevInfo, newestSupportedHash);

            WorkspaceTreeChangedNode changedNode = node as WorkspaceTreeChangedNode;

            if (changedNode != null)
                CheckRevisionInfo(changedNode.ReplacedRevInfo, newestSupportedHash);

            // A root with no children needs no queue.
            if (!node.HasChildren)
                return;

            // BFS search
            Queue<TreeNode> queue = new Queue<TreeNode>();

            // The root is queued although it was already checked, because the loop checks the
            // children of each dequeued node and not the node itself. Each node is therefore
            // checked once, when its parent is dequeued.
            queue.Enqueue(node);

            while (queue.Count > 0)
            {
                TreeNode next = queue.Dequeue();

                foreach (TreeNode child in next.Children)
                {
                    CheckRevisionInfo(child.RevInfo, newestSupportedHash);

                    changedNode = child as WorkspaceTreeChangedNode;

                    if (changedNode != null)
                        CheckRevisionInfo(changedNode.ReplacedRevInfo, newestSupportedHash);

                    // Only nodes that have children are queued, so leaves never enter the queue.
                    if (child.HasChildren)
                        queue.Enqueue(child);
                }
            }
        }

        private static void CheckAnnotateNode(
            AnnotateNode node,
            HashAlgorithmType newestSupportedHash)
        {
            if (node == null)
                return;

            // Annotate nodes can share ancestors, so revision ids already seen are recorded. Each
            // revision is then checked once, and a shared ancestor is not walked twice. For
            // example, if A and B both list C, C is checked and queued only when it is first met.
            HashSet<long> areadyProcessedRevIds = new HashSet<long>();

            CheckRevisionInfo(node.RevInfo, newestSupportedHash);
            // The root's id is recorded so that an ancestor pointing back to the same revision is
            // not checked again.
            areadyProcessedRevIds.Add(node.RevInfo.Id);

            if (node.Ancestors == null || node.Ancestors.Count == 0)
                return;

            // BFS search
            Queue<AnnotateNode> queue = new Queue<AnnotateNode>();
            queue.Enqueue(node);

            while (queue.Count > 0)
            {
                AnnotateNode next = queue.Dequeue();

                foreach (AnnotateNode ancestor in next.Ancestors)
                {
                    // HashSet.Add returns false for an id that is already present, which tests and
                    // records the id in one step.
                    if (!areadyProcessedRevIds.Add(ancestor.RevInfo.Id))
                        continue;

                    CheckRevisionInfo(ancestor.RevInfo, newestSupportedHash);

                    if (ancestor.Ancestors == null || ancestor.Ancestors.Count == 0)
                        continue;

                    queue.Enqueue(ancestor);
                }
            }
        }

        /// <summary>
        /// Checks the revision and the base of one difference, and for a DiffMoved also its source
        /// revision.
        /// </summary>
        private static void CheckDiffElement(
           Difference d,
           HashAlgorithmType newestSupportedHash)
        {
            if (d == null)
                return;

            CheckRevisionInfo(d.RevInfo, newestSupportedHash);
            CheckRevisionInfo(d.Base, newestSupportedHash);

            DiffMoved dm = d as DiffMoved;

            if (dm != null)
                CheckRevisionInfo(dm.SrcRevInfo, newestSupportedHash);
        }

        private static void CheckDifferenceList(
            IEnumerable<Difference> diffs,
            HashAlgorithmType newestSupportedHash)
        {
            if (diffs == null)
                return;

            foreach (Difference d in diffs)
                CheckDiffElement(d, newestSupportedHash);
        }

        private static void CheckMergeResult(
            MergeResult result,
            HashAlgorithmType newestSupportedHash)
        {
            if (result == null)
                return;

            // Of a MergeResult, only ResultConflicts is walked here.
            CheckMergeTreeResult(result.ResultConflicts, newestSupportedHash);
        }

        /// <summary>
        /// Every difference list and conflict array of the merge tree result is checked, and each
        /// helper skips a null collection.
        /// </summary>
        private static void CheckMergeTreeResult(
            MergeTreeResult result,
            HashAlgorithmType newestSupportedHash)
        {
            if (result == null)
                return;

            CheckDifferenceList(result.AddsToApply, newestSupportedHash);
            CheckDifferenceList(result.MovesToApply, newestSupportedHash);
            CheckDifferenceList(result.DeletesToApply, newestSupportedHash);
            CheckDifferenceList(result.FSProtectionsToApply, newestSupportedHash);
            CheckDifferenceList(result.AddDependencies, newestSupportedHash);
            CheckDifferenceList(result.MoveDependencies, newestSupportedHash);
            CheckDifferenceList(result.DiscardedMovesWarnings, newestSupportedHash);
            CheckDifferenceList(result.DiscardedDeletesWarnings, newestSupportedHash);
            CheckDifferenceList(result.DiscardedAddsWarnings, newestSupportedHash);
            CheckDifferenceList(result.DiscardedChangedsWarnings, newestSupportedHash);
            CheckDifferenceList(result.DiscardedFSProtectionsWarnings, newestSupportedHash);
            CheckDifferenceList(result.DestinationMoves, newestSupportedHash);
            CheckDifferenceList(result.SourceMoves, newestSupportedHash);
            CheckMergeConflictArray(result.FileConflicts, newestSupportedHash);
            CheckMergeConflictArray(result.ReadonlyXlinkConflicts, newestSupportedHash);
            CheckMergeConflictArray(result.WritableXlinkConflicts, newestSupportedHash);
            CheckMergeConflictArray(result.FilesModifiedOnSource, newestSupportedHash);
            CheckMergeConflictArray(result.DivergentMoveConflicts, newestSupportedHash);
            CheckMergeConflictArray(result.CyleMoveConflicts, newestSupportedHash);
            CheckMergeConflictArray(result.LoadedTwiceConflicts, newestSupportedHash);
            CheckMergeConflictArray(result.EvilTwins, newestSupportedHash);
            CheckMergeConflictArray(result.MovedEvilTwins, newestSupportedHash);
            CheckMergeConflictArray(result.AddMoveConflicts, newestSupportedHash);
            CheckMergeConflictArray(result.MoveAddConflicts, newestSupportedHash);
            CheckMergeConflictArray(result.ChangeDeleteConflicts, newestSupportedHash);
            CheckMergeConflictArray(result.MoveDeleteConflicts, newestSupportedHash);
            CheckMergeConflictArray(result.DeleteChangeConflicts, newestSupportedHash);
            CheckMergeConflictArray(result.DeleteMoveConflicts, newestSupportedHash);
            CheckMergeConflictArray(result.MoveSourceDeleteConflicts, newestSupportedHash);
            CheckMergeConflictArray(result.DeleteMoveSourceConflicts, newestSupportedHash);

            // Each delete-delete warning has its source delete and its destination delete checked.
            foreach (DeleteDeleteWarning ddw in result.DeleteDeleteWarnings)
            {
                CheckDiffElement(ddw.SrcDelete, newestSupportedHash);
                CheckDiffElement(ddw.DstDelete, newestSupportedHash);
            }

            // A path warning holds a single difference to check.
            foreach (PathInConflictWarning pw in result.PathInConflicWarnings)
                CheckDiffElement(pw.Diff, newestSupportedHash);
        }

        private static void CheckMergeConflictArray(
            MergeConflictArray conflicts,
            HashAlgorithmType newestSupportedHash)
        {
            if (conflicts == null)
                return;

            // Both sides of each conflict are checked, and CheckDiffElement skips a null diff.
            foreach (MergeConflict conflict in conflicts)
            {
                CheckDiffElement(conflict.SrcDiff, newestSupportedHash);
                CheckDiffElement(conflict.DstDiff, newestSupportedHash);
            }
        }

        /// <summary>
        /// The type argument chooses the shape of the untyped result: Revision expects a
        /// List&lt;RevisionInfo&gt;, RemovedRealization and MoveRealization expect any enumerable
        /// of their info types, and other types are not checked. The as-casts pass over a result of
        /// an unexpected shape without error.
        /// </summary>
        private static void CheckQueryResultItem(
            object result,
            EnumQueryObjectType type,
            HashAlgorithmType newestSupportedHash)
        {
            if (type == EnumQueryObjectType.Revision)
            {
                List<RevisionInfo> revs = result as List<RevisionInfo>;

                if (revs == null)
                    return;

                foreach (RevisionInfo revInfo in revs)
                    CheckRevisionInfo(revInfo, newestSupportedHash);

                return;
            }

            if (type == EnumQueryObjectType.RemovedRealization)
            {
                var dels = result as System.Collections.IEnumerable;

                if (dels == null)
                    return;

                // The foreach casts each element to RemovedRealizationInfo, so the sequence must
                // hold only that type. Only the directory revision is checked.
                foreach (RemovedRealizationInfo rri in dels)
                {
                    CheckRevisionInfo(rri.DirRev, newestSupportedHash);
                }

                return;
            }


            if (type == EnumQueryObjectType.MoveRealization)
            {
                var movs = result as System.Collections.IEnumerable;

                if (movs == null)
                    return;

                // The source and destination directory revisions of each move are both checked.
                foreach (MoveRealizationInfo mri in movs)
                {
                    CheckRevisionInfo(mri.SrcDirRev, newestSupportedHash);
                    CheckRevisionInfo(mri.DstDirRev, newestSupportedHash);
                }
                return;
            }
        }
    }
}
