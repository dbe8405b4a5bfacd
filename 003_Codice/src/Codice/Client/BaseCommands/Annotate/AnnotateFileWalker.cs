/*
 * Works out, for each line of a file revision, which revision introduced it, by walking a graph of
 * revisions from the newest back through its ancestors. GetAnnotations downloads every needed
 * revision to temporary files, builds one AnnotateInfo per line of the first node's file, and then
 * visits the nodes in the given order. Each node carries one or more mappings from its own line
 * indexes to result line indexes, with -1 where a line is not tracked. Diffing a node against each
 * parent derives the parent's mapping and marks lines that are new against every parent as
 * introduced by the node. Lines still unassigned after the walk go to terminal revisions, then to
 * the root or the last node, and the temporary files are deleted even on failure.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Codice.Client.BaseCommands.Download;
using Codice.Client.Common;
using Codice.Client.Commands;
using Codice.CM.Interfaces;
using Codice.Client.BaseCommands.Annotate.File;
using Codice.CM.Client.Differences;
using Codice.CM.Common;

namespace Codice.Client.BaseCommands.Annotate
{
    public class AnnotateFileWalker
    {
        /// <summary>
        /// Per-node state gathered during the walk: the node's parsed text and every distinct
        /// mapping from its line indexes to result line indexes, one per child that reached it.
        /// When a node has several different mappings they are merged before use.
        /// </summary>
        class FileAncestorInfo
        {
            internal TextFile File;
            internal List<List<int>> Mappings;
        }

        /// <summary>
        /// Overload with no decryptor; it passes null for that argument.
        /// </summary>
        internal static List<AnnotateInfo> GetAnnotations(
            IItemHandler itemHandler,
            IList orderedNodes,
            string extension,
            string localPath,
            string server,
            ComparisonMethodTypes comparisonMethod,
            System.Text.Encoding encodingMethod)
        {
            return GetAnnotations(
                itemHandler,
                orderedNodes,
                extension,
                localPath,
                server,
                comparisonMethod,
                encodingMethod,
                null);
        }

        /// <summary>
        /// orderedNodes must start with the revision being annotated, because its file defines the
        /// result lines. It must also list each node after every node that has it as an ancestor: a
        /// node is processed once, so mappings added to it later are ignored. When localPath is not
        /// null it is read in place of checked-out revisions.
        /// </summary>
        internal static List<AnnotateInfo> GetAnnotations(
            IItemHandler itemHandler,
            IList orderedNodes,
            string extension,
            string localPath,
            string server,
            ComparisonMethodTypes comparisonMethod,
            System.Text.Encoding encodingMethod,
            IDataDecryptor decryptor)
        {
            // Maps revision Id to temporary file path. It is filled while downloads are queued, so
            // the finally block deletes every file handed to the downloader.
            Dictionary<long, string> downloadedFiles = new Dictionary<long, string>();

            try
            {
                DownloadFiles(itemHandler, server, orderedNodes, extension, downloadedFiles, decryptor);

                // Holds state only for nodes reached so far; a node with no entry when its turn
                // comes is skipped.
                Dictionary<AnnotateNode, FileAncestorInfo> auxInfoByNode = new Dictionary<AnnotateNode, FileAncestorInfo>();

                List<AnnotateInfo> linesInfo = GetInitialAnnotateFileInfo(
                    orderedNodes, downloadedFiles, localPath, auxInfoByNode, comparisonMethod, encodingMethod);

                // Counts result lines that have no revision yet. Each assignment decrements it,
                // which lets the later fallback passes stop early.
                int pendingLines = linesInfo.Count;
                RevisionInfo root = null;

                // Holds nodes with no ancestors and their mappings, used after the walk to give
                // remaining lines to the revision where their history ends.
                Dictionary<RevisionInfo, List<int>> terminalRevs = new Dictionary<RevisionInfo, List<int>>();

                foreach (AnnotateNode node in orderedNodes)
                {
                    ProcessFileRevision(
                        node,
                        downloadedFiles,
                        localPath,
                        ref root,
                        terminalRevs,
                        linesInfo,
                        auxInfoByNode,
                        ref pendingLines,
                        comparisonMethod,
                        encodingMethod);

                    // The node is never visited again, so its parsed file and mappings can be
                    // released.
                    auxInfoByNode.Remove(node);
                }

                // The root, the terminal revision whose ParentId is -1, gets first claim on
                // pending lines, ahead of the other terminal revisions.
                if (pendingLines > 0 && root != null)
                {
                    int t = StatTimer.GetTime();

                    FillPendingLinesInfo(root, terminalRevs[root], linesInfo, ref pendingLines);

                    terminalRevs.Remove(root);
                    StatTimer.UpdateTimer(StatTimer.KnownTimers.timerOriginalEntries, t);
                }

                // Other terminal revisions are tried in dictionary enumeration order; the first
                // whose mapping contains a pending line takes it.
                if (pendingLines > 0)
                {
                    int t = StatTimer.GetTime();
                    foreach (KeyValuePair<RevisionInfo, List<int>> kv in terminalRevs)
                    {
                        FillPendingLinesInfo(kv.Key, kv.Value, linesInfo, ref pendingLines);

                        if (pendingLines == 0)
                            break;
                    }

                    StatTimer.UpdateTimer(StatTimer.KnownTimers.timerTerminalEntries, t);
                }

                // Last resort: every line still without a revision goes to the root or, when no
                // root was found, to the last node in orderedNodes.
                if (pendingLines > 0)
                {
                    RevisionInfo rootRevision = root;

                    if (rootRevision == null && orderedNodes.Count > 0)
                        rootRevision = ((AnnotateNode)orderedNodes[orderedNodes.Count - 1]).RevInfo;

                    if (rootRevision != null)
                        FillPendingLinesInfo(rootRevision, linesInfo);
                }

                return linesInfo;
            }
            finally
            {
                // Runs on success or failure, so every queued temporary file is removed.
                foreach (string file in downloadedFiles.Values)
                {
                    BaseServices.DeleteTmpFile(file);
                }
            }
        }

        /// <summary>
        /// Queues one download per distinct revision Id and then downloads them all together.
        /// Checked-out revisions are skipped because they are read from the local path. Revisions
        /// reported as purged have their output file overwritten with empty text, so they load as
        /// files with no lines.
        /// </summary>
        static void DownloadFiles(
            IItemHandler itemHandler,
            string server,
            IList orderedNodes,
            string extension,
            Dictionary<long, string> downloadedFiles,
            IDataDecryptor decryptor)
        {
            FileDownloader downloader = new FileDownloader(
                ClientConfig.Get().GetDownloadPoolSize(), false, true, null);

            foreach (AnnotateNode node in orderedNodes)
            {
                if (node.RevInfo.CheckedOut)
                    continue;

                if (downloadedFiles.ContainsKey(node.RevInfo.Id))
                    continue;

                // Temporary files take the given extension, or .txt when it is null.
                string outputfile = BaseServices.GetTmpFilePathWithExtension(
                    extension == null ? ".txt" : extension);

                downloader.Download(
                    server,
                    node.RevInfo.RepId,
                    node.RevInfo.Id,
                    node.RevInfo.Size,
                    node.RevInfo.Hash,
                    node.RevInfo.Type,
                    outputfile,
                    itemHandler,
                    decryptor);

                downloadedFiles.Add(node.RevInfo.Id, outputfile);
            }

            // Queued downloads only run here; output files are not complete before this call
            // returns.
            downloader.DownloadAll();

            foreach (DownloadFileInfo info in downloader.GetDownloadedFileInfos())
            {
                if (!info.bIsPurged)
                    continue;

                System.IO.File.WriteAllText(info.outputfile, "");
            }
        }

        /// <summary>
        /// Reads the first node's file, which defines the result: one AnnotateInfo per line,
        /// holding its text and no revision yet. The node is registered with the identity mapping,
        /// in which line i maps to result line i; a 3-line file gets [0, 1, 2].
        /// </summary>
        static List<AnnotateInfo> GetInitialAnnotateFileInfo(
            IList orderedNodes,
            Dictionary<long, string> downloadedFiles,
            string localFile,
            Dictionary<AnnotateNode, FileAncestorInfo> auxInfoByNode,
            ComparisonMethodTypes comparisonMethod,
            System.Text.Encoding encodingMethod)
        {
            AnnotateNode node = orderedNodes[0] as AnnotateNode;

            int t = StatTimer.GetTime();

            string filePath = GetRevisionFile(downloadedFiles, node.RevInfo, localFile);

            // A detected encoding replaces the given one only for this file. Parent files in
            // ProcessFileRevision are read with the caller's encoding, because this parameter is a
            // local copy.
            System.Text.Encoding possibleTextEncoding = EncodingManager.GetEncoding(filePath);
            if(possibleTextEncoding != null)
            {
                encodingMethod = possibleTextEncoding;
            }

            TextFile txtFile = new TextFile(filePath, comparisonMethod, encodingMethod);
            StatTimer.UpdateTimer(StatTimer.KnownTimers.timerReadFile, t);

            List<int> linesPositions = new List<int>(txtFile.NumElements);
            List<AnnotateInfo> annotateLine = new List<AnnotateInfo>(txtFile.NumElements);

            for (int i = 0; i < txtFile.NumElements; i++)
            {
                AnnotateInfo info = new AnnotateInfo();
                info.Content = txtFile.GetString(i);
                linesPositions.Add(i);
                annotateLine.Add(info);
            }

            AddAncestorInfo(node, linesPositions, txtFile, auxInfoByNode);

            return annotateLine;
        }

        /// <summary>
        /// Gives rev to every line without a revision whose index appears anywhere in mapping; -1
        /// entries match nothing. Each match decrements pendingLines. The mapping is searched
        /// linearly for every line.
        /// </summary>
        static void FillPendingLinesInfo(
            RevisionInfo rev,
            IList<int> mapping,
            IList linesInfo,
            ref int pendingLines)
        {
            for (int i = 0; i < linesInfo.Count; i++)
            {
                AnnotateInfo lineInfo = linesInfo[i] as AnnotateInfo;

                if (lineInfo.Rev != null)
                    continue;

                foreach (int position in mapping)
                {
                    if (position != i)
                        continue;

                    lineInfo.Rev = rev;
                    pendingLines--;

                    break;
                }
            }
        }

        /// <summary>
        /// Assigns rootRevision to every line that still has none; the pending count is not
        /// updated, since nothing reads it after this pass.
        /// </summary>
        static void FillPendingLinesInfo(
            RevisionInfo rootRevision,
            IList linesInfo)
        {
            foreach (AnnotateInfo line in linesInfo)
            {
                if (line.Rev != null)
                    continue;

                line.Rev = rootRevision;
            }
        }

        /// <summary>
        /// Skips a node that no child reached, then reduces the node's mappings to one. A node
        /// without ancestors is recorded as terminal; otherwise it is diffed against each parent.
        /// Each diff yields the parent's own mapping, stored for when that parent is processed, and
        /// counts which of the node's lines differ from that parent. A result line counted by every
        /// parent is new relative to all of them and is assigned to this node.
        /// </summary>
        static void ProcessFileRevision(
            AnnotateNode node,
            Dictionary<long, string> downloadedFiles,
            string localFile,
            ref RevisionInfo root,
            Dictionary<RevisionInfo, List<int>> terminalRevs,
            List<AnnotateInfo> linesInfo,
            Dictionary<AnnotateNode, FileAncestorInfo> auxInfoByNode,
            ref int pendingLines,
            ComparisonMethodTypes comparisonMethod,
            System.Text.Encoding encodingMethod)
        {
            FileAncestorInfo ancestorNode;

            if (!auxInfoByNode.TryGetValue(node, out ancestorNode))
                return;

            // Lines already annotated by earlier nodes come back as -1, so they are neither
            // reassigned nor passed on to parents.
            List<int> linesPositionsMapping = GetNodeMapping(
                node, auxInfoByNode, linesInfo, comparisonMethod);

            if (node.Ancestors == null || node.Ancestors.Count == 0)
            {
                terminalRevs.Add(node.RevInfo, linesPositionsMapping);

                // A ParentId of -1 marks the item's first revision, which becomes the root used
                // for leftover lines.
                if (node.RevInfo.ParentId == -1)
                    root = node.RevInfo;

                return;
            }

            // Maps a result line index to the number of parents whose diff touches that line with
            // a non-removed difference. It is shared across all parents of this node.
            Dictionary<int, int> newLinesPositions = new Dictionary<int, int>();

            foreach (AnnotateNode parentNode in node.Ancestors)
            {
                // Parents with an empty hash have no content to read; they get no diff and no
                // mapping.
                if (parentNode.RevInfo.Hash.IsEmpty)
                    continue;

                int t = StatTimer.GetTime();

                TextFile parentFile = new TextFile(
                    GetRevisionFile(downloadedFiles, parentNode.RevInfo, localFile), 
                    comparisonMethod,
                    encodingMethod);

                StatTimer.UpdateTimer(StatTimer.KnownTimers.timerReadFile, t);

                t = StatTimer.GetTime();
                // The parent is the base side and this node's file the compare side, so
                // BasePosition indexes parent lines and ComparePosition indexes this node's lines.
                DiffCollection parentDiffs = FileDiff.CalculateDifferences(parentFile, ancestorNode.File);

                StatTimer.UpdateTimer(StatTimer.KnownTimers.timerDifferences, t);

                t = StatTimer.GetTime();
                List<int> parentObjectPositions = CalculateAncestorMapping(
                    linesPositionsMapping,
                    parentDiffs,
                    parentFile.NumElements);

                StatTimer.UpdateTimer(StatTimer.KnownTimers.timerMapping, t);

                t = StatTimer.GetTime();

                CalculateNewLines(
                    linesPositionsMapping,
                    parentDiffs,
                    newLinesPositions);

                StatTimer.UpdateTimer(StatTimer.KnownTimers.timerNewEntries, t);

                // Stores the parent mapping with the parent's file. If another child already
                // reached the parent, only a new, distinct mapping is added.
                AddAncestorInfo(parentNode, parentObjectPositions, parentFile, auxInfoByNode);
            }

            foreach (KeyValuePair<int, int> item in newLinesPositions)
            {
                // Only lines that differ from every parent belong to this node; with two parents a
                // line must be counted twice. Lines assigned here on a node with several parents
                // are flagged IsMergeDstRev.
                if (item.Value != node.Ancestors.Count)
                    continue;

                AnnotateInfo info = linesInfo[item.Key];

                // Skipping annotated lines keeps pendingLines consistent, because only lines going
                // from no revision to a revision are counted.
                if (info.Rev != null)
                    continue;

                info.Rev = node.RevInfo;
                info.IsMergeDstRev = node.Ancestors.Count > 1;
                pendingLines--;
            }
        }

        /// <summary>
        /// Returns the node's single mapping from its lines to result lines. First, entries for
        /// already annotated lines are set to -1 in place in all mappings, and identical mappings
        /// are dropped. If several different mappings remain, MappingMerger combines them and the
        /// merged list replaces them in the node's state. A node with no state gets an empty
        /// mapping.
        /// </summary>
        static List<int> GetNodeMapping(
            AnnotateNode node,
            Dictionary<AnnotateNode, FileAncestorInfo> auxInfoByNode,
            List<AnnotateInfo> linesInfo,
            ComparisonMethodTypes comparisonMethod)
        {
            FileAncestorInfo nodeInfo;

            if (!auxInfoByNode.TryGetValue(node, out nodeInfo))
                return new List<int>();

            MappingCleaner.CleanAlreadyAnnotatedLines(nodeInfo.Mappings, linesInfo);

            if (nodeInfo.Mappings.Count == 1)
                return nodeInfo.Mappings[0];

            MappingCleaner.RemoveDuplicates(nodeInfo.Mappings);

            if (nodeInfo.Mappings.Count == 1)
                return nodeInfo.Mappings[0];

            List<int> mergedMapping = MappingMerger.GetMergedMapping(nodeInfo.Mappings, linesInfo, comparisonMethod);
            nodeInfo.Mappings.Clear();
            nodeInfo.Mappings.Add(mergedMapping);

            return mergedMapping;
        }

        /// <summary>
        /// Creates the node's state on first use and keeps the file given at that time. Later calls
        /// for the same node only add the mapping, and only if it differs from every stored one.
        /// </summary>
        static void AddAncestorInfo(
            AnnotateNode ancestorNode,
            List<int> ancestorMapping,
            TextFile ancestorFile,
            Dictionary<AnnotateNode, FileAncestorInfo> auxInfoByNode)
        {
            FileAncestorInfo ancestorInfo;

            if (!auxInfoByNode.TryGetValue(ancestorNode, out ancestorInfo))
            {
                ancestorInfo = new FileAncestorInfo();
                ancestorInfo.Mappings = new List<List<int>>();
                ancestorInfo.File = ancestorFile;

                auxInfoByNode.Add(ancestorNode, ancestorInfo);
            }

            if (!MappingDuplicatedChecker.IsDifferentToAll(
                ancestorMapping,
                ancestorInfo.Mappings))
                return;

            ancestorInfo.Mappings.Add(ancestorMapping);
        }

#region File Comparison

        protected static List<int> CalculateAncestorMapping(
            List<int> linesPositionsMapping, DiffCollection diffs, int ancestorLines)
        {
            List<int> ancestorLinesPositions = new List<int>(ancestorLines);

            // With no diffs the files match line for line, so the child mapping is copied as it
            // is.
            if (diffs == null || diffs.Count == 0)
            {
                for (int l = 0; l < linesPositionsMapping.Count; l++)
                    ancestorLinesPositions.Add(linesPositionsMapping[l]);

                return ancestorLinesPositions;
            }

            int diffIndex = -1;
            int lineCountDisplacement = 0;
            DifferenceType diffType = DifferenceType.Removed;

            GetNextAvailableDiff(
                diffs, 0,
                ref diffIndex,
                ref lineCountDisplacement,
                ref diffType,
                out int diffPosition);

            for (int i = 0; i < ancestorLines; i++)
            {
                // An ancestor line at a diff of any type other than Unchanged or Added has no
                // counterpart in the child.
                if (i == diffPosition && diffType != DifferenceType.Unchanged && diffType != DifferenceType.Added)
                {
                    ancestorLinesPositions.Add(-1);

                    if (diffType == DifferenceType.Removed)
                        lineCountDisplacement--;

                    GetNextAvailableDiff(
                        diffs, i + 1,
                        ref diffIndex,
                        ref lineCountDisplacement,
                        ref diffType,
                        out diffPosition);
                }
                else
                {
                    // Maybe the ancestor has more lines than the current revision mapping lines
                    // because there were lines removed in the descendant file. We need to add -1
                    // for these lines that don't have a mapping.

                    int nextLine = i + lineCountDisplacement;
                    if (nextLine < linesPositionsMapping.Count)
                    {
                        ancestorLinesPositions.Add(linesPositionsMapping[nextLine]);
                    } else {
                       ancestorLinesPositions.Add(-1);
                    }

                    // An Added diff does not consume the ancestor line, which is mapped normally
                    // above. The displacement is raised when GetNextAvailableDiff moves past this
                    // diff.
                    if (i == diffPosition && diffType == DifferenceType.Added)
                    {
                        GetNextAvailableDiff(
                            diffs, i + 1,
                            ref diffIndex,
                            ref lineCountDisplacement,
                            ref diffType,
                            out diffPosition);
                    }
                }
            }

            return ancestorLinesPositions;
        }

        /// <summary>
        /// Advances diffIndex to the next diff at or after basePosistion and stores that diff's
        /// zero-based base position and type. Before each step, if the diff being left was Added,
        /// lineDisplacement is raised by one, so Added diffs that are skipped still count. On the
        /// first call diffIndex is -1, so nothing is added.
        /// </summary>
        static void GetNextAvailableDiff(
            DiffCollection diffs,
            int basePosistion,
            ref int diffIndex,
            ref int lineDisplacement,
            ref DifferenceType diffType,
            out int diffPosition)
        {
            do
            {
                if (diffIndex != -1 && diffType == DifferenceType.Added)
                    lineDisplacement++;

                diffIndex++;

                if (diffIndex < diffs.Count)
                {
                    // Converted to zero-based so it can be compared with the ancestor loop index
                    // i.
                    diffPosition = diffs[diffIndex].BasePosition - 1;

                    diffType = diffs[diffIndex].DiffType;
                    } else {
            // No more differences: int.MaxValue makes the remaining
            // lines be treated as unchanged.
            diffPosition = int.MaxValue;
            break;
            }
            }
            while (diffPosition < basePosistion);
        }

        /// <summary>
        /// For each non-removed diff, looks up the child line at ComparePosition, converted to
        /// zero-based, in the child's mapping and adds one to that result line's count in newLines.
        /// Lines mapped to -1 are already annotated or untracked, so they are not counted.
        /// </summary>
        static void CalculateNewLines(
            IList<int> linesPositionsMapping,
            DiffCollection diffs,
            Dictionary<int, int> newLines)
        {
            if (diffs == null)
                return;

            foreach (ItemDiff diff in diffs)
            {
                if (diff.DiffType == DifferenceType.Removed)
                    continue;

                int position = linesPositionsMapping[diff.ComparePosition - 1];

                if(position == -1)
                {
                    continue;
                }

                if (newLines.TryGetValue(position, out int count))
                {
                    newLines[position] = count + 1;
                    continue;
                }

                newLines.Add(position, 1);
            }
        }

        /// <summary>
        /// Checked-out revisions are read from localFile when one is given; other revisions come
        /// from the downloads. A revision found in neither place yields null.
        /// </summary>
        static string GetRevisionFile(
            Dictionary<long, string> downloadedFiles,
            RevisionInfo revInfo,
            string localFile)
        {
            if (revInfo.CheckedOut && localFile != null)
            {
                return localFile;
            }

            if (downloadedFiles.TryGetValue(revInfo.Id, out string file))
                return file;

            return null;
        }

#endregion
    }
}
