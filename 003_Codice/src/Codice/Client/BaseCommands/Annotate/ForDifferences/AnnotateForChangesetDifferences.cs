/*
 * Marks each line of a revision by whether it was introduced in changeset csetId. The flow matches
 * the branch version: fetch the annotate graph, sort it, annotate it with AnnotateFileWalker, then
 * map each line's revision to a DiffAnnotation by comparing its Changeset with csetId. Older
 * servers get a graph built from the full annotate graph, cut down to the starting revision and at
 * most its direct parents.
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
    public static class AnnotateForChangesetDifferences
    {
        public static List<DiffAnnotation> CalculateChangesetDifferencesAnnotations(
            RepositorySpec repSpec,
            RevisionInfo revInfo,
            string extension,
            long csetId,
            ComparisonMethodTypes comparisonMethod,
            System.Text.Encoding encodingMethod)
        {
            IItemHandler itemHandler = CmConnection.Get().GetItemHandler(repSpec.Server);
            AnnotateNode node = GetAnnotateGraph(revInfo, csetId, itemHandler);
            IList sortedNodes = AnnotateGraph.GetSortedNodes(node);

            IList linesInfo = AnnotateFileWalker.GetAnnotations(
                itemHandler,
                sortedNodes,
                extension,
                null,
                repSpec.Server,
                comparisonMethod,
                encodingMethod);

            return GetChangesetDifferencesAnnotations(linesInfo, csetId);
        }

        /// <summary>
        /// Its brId parameter receives the changeset id, which is compared with each line's
        /// Changeset.
        /// </summary>
        static List<DiffAnnotation> GetChangesetDifferencesAnnotations(
            IList linesInfo,
            long brId)
        {
            List<DiffAnnotation> result = new List<DiffAnnotation>(linesInfo.Count);
            foreach (AnnotateInfo line in linesInfo)
                result.Add(GetChangesetDiffAnnotation(line, brId));

            return result;
        }

        static DiffAnnotation GetChangesetDiffAnnotation(
            AnnotateInfo line,
            long csetId)
        {
            if (line.Rev == null)
                return DiffAnnotation.ChangedOutsideDiff;

            if (line.Rev.Changeset != csetId)
                return DiffAnnotation.ChangedOutsideDiff;

            if (line.IsMergeDstRev)
                return DiffAnnotation.ChangedDuringMergeResolution;

            return DiffAnnotation.ChangedInsideDiff;
        }

        static AnnotateNode GetAnnotateGraph(
            RevisionInfo revInfo,
            long csetId,
            IItemHandler itemHandler)
        {
            try
            {
                return itemHandler.GetAnnotateGraphForChangesetDifferences(
                        revInfo.RepId, csetId, revInfo.ItemId, revInfo.Id);
            }
            catch (Exception ex)
            {
                // Only the not-supported error falls back to the local graph; other errors
                // propagate.
                if (NotSupportedMethod.IsNotSupportedMethodError(ex))
                {
                    return GetAnnotateGraphForChangesetDifferencesForOldServers(
                        revInfo, csetId, itemHandler);
                }

                throw;
            }
        }

        /// <summary>
        /// When the starting revision is not in csetId, its ancestors are removed, so it is the
        /// only node and every line ends up with that revision, which lies outside the changeset.
        /// Otherwise each direct parent loses its own ancestors. Lines that differ from every
        /// parent then go to the starting revision, and the rest go to a parent, which places them
        /// outside the changeset.
        /// </summary>
        static AnnotateNode GetAnnotateGraphForChangesetDifferencesForOldServers(
            RevisionInfo revInfo, long csetId,IItemHandler itemHandler)
        {
            AnnotateNode annotateGraph = itemHandler.GetAnnotate(revInfo);
            if (annotateGraph == null)
                return annotateGraph;

            if (annotateGraph.Ancestors == null || annotateGraph.Ancestors.Count == 0)
                return annotateGraph;

            if (annotateGraph.RevInfo.Changeset != csetId)
            {
                // doesn't make sense to find provenance

                annotateGraph.Ancestors.Clear();
                return annotateGraph;
            }

            // Keeping the direct parents lets the diff against them find the lines the starting
            // revision introduced.
            foreach (AnnotateNode ancestor in annotateGraph.Ancestors)
                ancestor.Ancestors.Clear();

            return annotateGraph;
        }
    }
}
