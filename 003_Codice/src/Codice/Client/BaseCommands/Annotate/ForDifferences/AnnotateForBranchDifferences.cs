/*
 * Marks each line of a revision by whether its last change was made on branch brId. The annotate
 * graph comes from the server or, on servers lacking that call, from the full annotate graph
 * pruned by date. The nodes are then sorted and annotated with AnnotateFileWalker without a local
 * file. A line is outside the diff when it has no revision or its revision is on another branch,
 * merge resolution when a merge node introduced it, and inside the diff otherwise.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Client.Gui;
using Codice.CM.Client.Differences;
using Codice.CM.Interfaces;
using Codice.Client.Common;
using Codice.Client.Commands;
using Codice.CM.Common;

namespace Codice.Client.BaseCommands.Annotate.ForDifferences
{
    public static class AnnotateForBranchDifferences
    {
        public static List<DiffAnnotation> CalculateBranchDifferencesAnnotations(
            RepositorySpec repSpec,
            RevisionInfo revInfo,
            string extension,
            long brId,
            ComparisonMethodTypes comparisonMethod,
            System.Text.Encoding encodingMethod)
        {
            IItemHandler itemHandler = CmConnection.Get().GetItemHandler(repSpec.Server);
            AnnotateNode node = GetAnnotateGraph(revInfo, brId, itemHandler);
            IList sortedNodes = AnnotateGraph.GetSortedNodes(node);

            IList linesInfo = AnnotateFileWalker.GetAnnotations(
                itemHandler,
                sortedNodes,
                extension,
                null,
                repSpec.Server,
                comparisonMethod,
                encodingMethod);

            return GetBranchDifferencesAnnotations(linesInfo, brId);
        }

        static List<DiffAnnotation> GetBranchDifferencesAnnotations(
            IList linesInfo,
            long brId)
        {
            List<DiffAnnotation> result = new List<DiffAnnotation>(linesInfo.Count);
            foreach (AnnotateInfo line in linesInfo)
                result.Add(GetBranchDiffAnnotation(line, brId));

            return result;
        }

        static DiffAnnotation GetBranchDiffAnnotation(
            AnnotateInfo line,
            long brId)
        {
            if (line.Rev == null)
                return DiffAnnotation.ChangedOutsideDiff;

            if (line.Rev.BranchId != brId)
                return DiffAnnotation.ChangedOutsideDiff;

            // IsMergeDstRev is only consulted for lines whose revision is on the branch.
            if (line.IsMergeDstRev)
                return DiffAnnotation.ChangedDuringMergeResolution;

            return DiffAnnotation.ChangedInsideDiff;
        }

        static AnnotateNode GetAnnotateGraph(
            RevisionInfo revInfo,
            long brId,
            IItemHandler itemHandler)
        {
            // A server that lacks the branch-difference graph call raises an error that
            // NotSupportedMethod recognises; any other error is rethrown.
            try
            {
                return itemHandler.GetAnnotateGraphForBranchDifferences(
                    revInfo.RepId, brId, revInfo.ItemId, revInfo.Id);
            }
            catch (Exception ex)
            {
                if (NotSupportedMethod.IsNotSupportedMethodError(ex))
                {
                    return GetAnnotateGraphForBranchDifferencesForOldServers(revInfo, brId, itemHandler);
                }

                throw;
            }
        }

        /// <summary>
        /// Builds the graph locally from the full annotate graph with a breadth-first walk. The
        /// walk stops at revisions dated at or before one day ahead of the branch's parent
        /// changeset by clearing their ancestors. Those revisions become terminal nodes for
        /// AnnotateFileWalker, so older lines are assigned to them rather than to earlier history.
        /// </summary>
        static AnnotateNode GetAnnotateGraphForBranchDifferencesForOldServers(
            RevisionInfo revInfo, long brId, IItemHandler itemHandler)
        {
            AnnotateNode annotateGraph = itemHandler.GetAnnotate(revInfo);
            if (annotateGraph == null)
                return annotateGraph;

            if (annotateGraph.Ancestors == null || annotateGraph.Ancestors.Count == 0)
                return annotateGraph;

            ChangesetInfo parentChangesetInfoForBranch = itemHandler.GetParentChangesetForBranch(
                revInfo.RepId, brId);

            // With no parent changeset the limit is DateTime.MinValue, so only a revision stamped
            // exactly at that value counts as outside.
            DateTime dateLimit = parentChangesetInfoForBranch == null ? DateTime.MinValue :
                parentChangesetInfoForBranch.UtcTimeStamp.AddDays(-1);

            Dictionary<long, object> visited = new Dictionary<long, object>();

            Queue<AnnotateNode> queryNodes = new Queue<AnnotateNode>();
            queryNodes.Enqueue(annotateGraph);

            while (queryNodes.Count > 0)
            {
                AnnotateNode curNode = queryNodes.Dequeue();
                // Merges can reach the same revision through several children; the Id check makes
                // sure it is visited once.
                if (visited.ContainsKey(curNode.RevInfo.Id))
                    continue;

                visited.Add(curNode.RevInfo.Id, null);

                // The starting revision always counts as inside the branch, whatever its date.
                bool isInsideBranch = (curNode == annotateGraph || curNode.RevInfo.UtcTimeStamp > dateLimit);

                if (curNode.Ancestors == null || curNode.Ancestors.Count == 0)
                {
                    /*
                     * If the node doesn't have any ancestor, it means it's the last one and we don't need to prune 
                     * anything because of the current node because it's the last one that will be enqueued in the
                     * rest of the method's code
                     */
                    continue;
                }

                // Clearing Ancestors changes the graph object itself and cuts off all older
                // history at this node.
                if (!isInsideBranch)
                {
                    curNode.Ancestors.Clear();
                    continue;
                }

                foreach (AnnotateNode ancestor in curNode.Ancestors)
                    queryNodes.Enqueue(ancestor);

                continue;
            }

            return annotateGraph;
        }
    }
}
