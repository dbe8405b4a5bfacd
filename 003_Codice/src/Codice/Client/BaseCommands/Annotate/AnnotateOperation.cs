/*
 * Computes annotations for a file or directory revision. Run wraps CalculateAnnotations with
 * performance statistics. CalculateAnnotations loads the ancestry graph, orders it with
 * AnnotateGraph and passes the ordered nodes to the directory or file walker. For files with a
 * local path, a node built from the file on disk is placed in front so the working copy is
 * annotated too. BuildAnnotationsWithBranchAndOwner turns the raw results into display lines with
 * owner, branch and changeset text.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Interfaces;
using Codice.CM.Common;
using Codice.CM.Client.Differences;
using Codice.Client.BaseCommands.Annotate;
using Codice.Client.Commands;
using Codice.Client.Common;

namespace  Codice.Client.BaseCommands.Annotate
{
    internal static class AnnotateOperation
    {
        internal static List<AnnotateInfo> Run(
            RevisionInfo revInfo,
            string extension,
            string localPath,
            RepositorySpec repSpec,
            string comparisonString,
            string encodingString,
            bool bEnableStats,
            IDataDecryptor decryptor,
            IItemHandler itemHandler,
            ICmdNotifier cmdNotifier)
        {
            if (repSpec == null || revInfo == null)
                return new List<AnnotateInfo>();

            bool bIsDirectory = revInfo.Type == EnumRevisionType.enDirectory;
            // Stats are printed in the finally block, so they appear even when the calculation
            // throws.
            var perfStats = new AnnotatePerformanceStats(cmdNotifier, bEnableStats);
            perfStats.Init();
            try
            {
                return CalculateAnnotations(revInfo, extension, localPath, repSpec,
                    comparisonString, encodingString, bIsDirectory,
                    decryptor, itemHandler);
            }
            finally
            {
                perfStats.PrintStats(bIsDirectory);
            }
        }

        internal static List<AnnotatedLine> BuildAnnotationsWithBranchAndOwner(
            RepositorySpec repSpec,
            List<AnnotateInfo> rawAnnotations,
            BranchNameResolver brResolver)
        {
            if (rawAnnotations == null || rawAnnotations.Count == 0)
                return new List<AnnotatedLine>();

            string branchName;
            string changesetBranch;
            string owner;
            List<AnnotatedLine> annotations = new List<AnnotatedLine>();
            foreach (AnnotateInfo edit in rawAnnotations)
            {
                // Reset for every entry so values from the previous row never carry into a row
                // without branch data.
                branchName = string.Empty;
                changesetBranch = string.Empty;
                owner = string.Empty;

                if (edit.Rev != null)
                {
                    owner = UserInfo.Get().GetNameFromSeidOnServer(repSpec.Server, edit.Rev.Owner);

                    // Checked-out revisions and revisions with BranchId -1, such as the local one
                    // from BuildLocalRevisionInfo, get no branch text.
                    if (!edit.Rev.CheckedOut && edit.Rev.BranchId != -1)
                    {
                        branchName = brResolver.GetProtectedBranchName(edit.Rev.BranchId);
                        // Example: branch name 'main' and changeset 42 give 'main#42'; changeset
                        // -1 gives an empty string.
                        changesetBranch = edit.Rev.Changeset == -1 ?
                            string.Empty :
                            string.Format("{0}#{1}", branchName, edit.Rev.Changeset);
                    }
                }
                else
                {
                    // Entries with no revision get a placeholder written back into the raw entry,
                    // so later readers of edit.Rev don't see null.
                    edit.Rev = new RevisionInfo();
                    edit.Rev.Changeset = 0;
                    edit.Rev.BranchId = 0;
                    edit.Rev.Comment = string.Empty;
                }

                annotations.Add(new AnnotatedLine(owner, branchName, changesetBranch, edit));
            }
            return annotations;
        }

        internal static RevisionInfo BuildLocalRevisionInfo(RepId repId, string localPath)
        {
            RevisionInfo revInfo = new RevisionInfo();

            // The -1 values mark a revision that exists only on disk and match the -1 checks in
            // BuildAnnotationsWithBranchAndOwner.
            revInfo.Id = -1;
            revInfo.RepId = repId;
            revInfo.Changeset = -1;
            revInfo.BranchId = -1;
            revInfo.Owner = UserInfo.Get().GetCurrentSEID();
            revInfo.UtcTimeStamp = BaseServices.GetLastWriteTimeUtc(localPath);
            revInfo.Hash = HashInfo.Empty;
            // localPath must name an existing file, because FileInfo.Length throws otherwise.
            revInfo.Size = new System.IO.FileInfo(localPath).Length;

            return revInfo;
        }

        static List<AnnotateInfo> CalculateAnnotations(
            RevisionInfo revInfo,
            string extension,
            string localPath,
            RepositorySpec repSpec,
            string comparisonString,
            string encodingString,
            bool bIsDirectory,
            IDataDecryptor decryptor,
            IItemHandler itemHandler)
        {
            int startTiming = Environment.TickCount;
            AnnotateNode rootNode = GetAnnotate(revInfo, itemHandler);
            StatTimer.UpdateTimer(
                StatTimer.KnownTimers.timerObtainAncestors, startTiming);

            // A null root node yields an empty list here.
            List<AnnotateNode> orderedNodes = AnnotateGraph.GetSortedNodes(rootNode);

            // Inserting after sorting puts the local node at index 0, the position AddLocalNode
            // reads as the head.
            AddLocalNode(localPath, orderedNodes);

            StatTimer.AddAmount(
                StatTimer.KnownAmounts.NumRevisions,
                orderedNodes.Count);

            // The directory walker doesn't use the comparison and encoding settings.
            if (bIsDirectory)
                return AnnotateDirectoryWalker.GetAnnotations(
                    itemHandler, orderedNodes,
                    RepositorySpecResolverProvider.Get().GetRepInfo(repSpec));

            ComparisonMethodTypes comparisonType;
            ComparisonMethod.TryGetTypeFromString(comparisonString, out comparisonType);

            return AnnotateFileWalker.GetAnnotations(
                itemHandler,
                orderedNodes,
                extension,
                localPath,
                repSpec.Server,
                comparisonType,
                EncodingManager.GetEncodingFromType(encodingString),
                decryptor);
        }

        static AnnotateNode GetAnnotate(RevisionInfo revInfo, IItemHandler itemHandler)
        {
            // A negative ItemId gets a single-node graph with an empty ancestor list instead of a
            // call to the item handler.
            if (revInfo.ItemId < 0)
            {
                AnnotateNode node = new AnnotateNode();
                node.RevInfo = revInfo;
                node.Ancestors = new List<AnnotateNode>();
                return node;
            }

            return itemHandler.GetAnnotate(revInfo);
        }

        static void AddLocalNode(string localPath, IList orderedNodes)
        {
            if (string.IsNullOrEmpty(localPath))
                return;

            AnnotateNode lastRevNode =
                orderedNodes.Count > 0 ?
                orderedNodes[0] as AnnotateNode : null;

            // No local node is added when the head is a directory.
            if (lastRevNode != null &&
                lastRevNode.RevInfo.Type == EnumRevisionType.enDirectory)
                return;

            AnnotateNode localNode = new AnnotateNode();

            // With no head node, the local node has no ancestors and gets RepId.Invalid.
            if (lastRevNode != null)
            {
                localNode.Ancestors = new List<AnnotateNode>();
                localNode.Ancestors.Add(lastRevNode);
            }

            RepId repId = lastRevNode == null ? RepId.Invalid : lastRevNode.RevInfo.RepId;

            localNode.RevInfo = AnnotateOperation.BuildLocalRevisionInfo(
                repId, localPath);

            orderedNodes.Insert(0, localNode);
        }
    }
}
