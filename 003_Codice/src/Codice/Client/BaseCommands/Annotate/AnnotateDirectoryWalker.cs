/*
 * Attributes each entry of a directory revision to the revision that introduced it. GetAnnotations
 * first creates one AnnotateInfo per child name of the first ordered node. It also builds a
 * name-to-index map of entries that have no revision yet. ProcessDirRevision then walks every
 * node, diffs it against its ancestors and resolves the names that changed against all of them.
 * Leftover names are matched against the root revision, then against the terminal revisions
 * collected during the walk. Listings come through GetDirContent, which caches them per revision
 * id so a revision shared by several nodes is fetched once.
 */
using System.Collections.Generic;

using Codice.CM.Interfaces;
using Codice.CM.Common;
using Codice.Client.Commands;
using Codice.Client.BaseCommands.Differences;

namespace Codice.Client.BaseCommands.Annotate
{
    internal static class AnnotateDirectoryWalker
    {
        internal static List<AnnotateInfo> GetAnnotations(
            IItemHandler itemHandler,
            List<AnnotateNode> orderedNodes,
            RepositoryInfo repInfo)
        {
            // Cache of child listings keyed by revision id, passed to every helper so each
            // revision id is fetched from the item handler at most once.
            Dictionary<long, ChildItem[]> directoriesContent =
                new Dictionary<long, ChildItem[]>();
            // Filled by ProcessDirRevision from nodes with no ancestors: root takes one whose
            // ParentId is -1, and all other such nodes go to terminalRevs.
            List<RevisionInfo> terminalRevs = new List<RevisionInfo>();
            RevisionInfo root = null;

            // The first node is treated as the revision being annotated, so its children define
            // the rows of the result.
            AnnotateNode endNode = orderedNodes[0];
            ChildItem[] endNodeContent =
                GetDirContent(itemHandler, repInfo.Id, endNode.RevInfo.Id, directoriesContent);

            // Maps a child name to its row index while that row has no revision; Add throws on a
            // repeated key, so names in the listing must be unique.
            Dictionary<string, int> pendingEntries =
                new Dictionary<string, int>(endNodeContent.Length);
            List<AnnotateInfo> annotations = new List<AnnotateInfo>(endNodeContent.Length);
            for (int i = 0; i < endNodeContent.Length; i++)
            {
                AnnotateInfo newEntry = new AnnotateInfo();
                newEntry.Content = endNodeContent[i].Name;
                annotations.Add(newEntry);
                pendingEntries.Add(newEntry.Content, i);
            }

            // Each node only resolves names still pending, so an entry is credited to the first
            // node in this order where it differs from every one of its ancestors.
            foreach (AnnotateNode node in orderedNodes)
            {
                ProcessDirRevision(itemHandler, node, directoriesContent,
                                   repInfo.Id, annotations, pendingEntries,
                                   ref root, terminalRevs);
            }

            // Fallback for entries no diff explained: an entry whose name is still present in the
            // root revision is credited to the root.
            if (pendingEntries.Count > 0 && root != null)
            {
                int startTime = StatTimer.GetTime();
                FillPendingEntries(itemHandler, root, repInfo.Id, directoriesContent,
                                   pendingEntries, annotations);
                StatTimer.UpdateTimer(
                    StatTimer.KnownTimers.timerOriginalEntries, startTime);
            }

            // Remaining names are looked up in each terminal revision in the order found, stopping
            // once nothing is pending; entries never matched keep a null Rev.
            if (pendingEntries.Count > 0)
            {
                int startTime = StatTimer.GetTime();
                foreach (RevisionInfo terminalRev in terminalRevs)
                {
                    FillPendingEntries(itemHandler, terminalRev, repInfo.Id,
                                       directoriesContent, pendingEntries,
                                       annotations);
                    if (pendingEntries.Count == 0)
                        break;
                }
                StatTimer.UpdateTimer(
                    StatTimer.KnownTimers.timerTerminalEntries, startTime);
            }

            // Sorting is done last because pendingEntries holds row indexes that are only valid in
            // the original order.
            annotations.Sort(new DirectoriesEntriesComparer());

            return annotations;
        }

        static void FillPendingEntries(
            IItemHandler itemHandler,
            RevisionInfo rev,
            RepId repId,
            Dictionary<long, ChildItem[]> directoriesContent,
            Dictionary<string, int> pendingEntries,
            List<AnnotateInfo> entriesInfo)
        {
            ChildItem[] content =
                GetDirContent(itemHandler, repId, rev.Id, directoriesContent);

            // Keys are copied first because removing from the dictionary while enumerating its
            // Keys would throw.
            List<string> pending = new List<string>(pendingEntries.Keys);
            foreach (string pendingKey in pending)
            {
                foreach (ChildItem item in content)
                {
                    // string.Equals is ordinal and case-sensitive here, so 'A.txt' and 'a.txt' are
                    // different entries.
                    if (!item.Name.Equals(pendingKey))
                        continue;

                    int index;
                    if (pendingEntries.TryGetValue(pendingKey, out index))
                    {
                        entriesInfo[index].Rev = rev;
                        pendingEntries.Remove(pendingKey);
                        break;
                    }
                }
            }
        }

        static void ProcessDirRevision(
            IItemHandler itemHandler,
            AnnotateNode node,
            Dictionary<long, ChildItem[]> directoriesContent,
            RepId repId,
            List<AnnotateInfo> entriesInfo,
            Dictionary<string, int> pendingEntries,
            ref RevisionInfo root,
            List<RevisionInfo> terminalRevs)
        {
            // A node without ancestors has nothing to diff against and is only recorded for the
            // fallback passes; since root is overwritten, the last such node with ParentId -1
            // wins.
            if (node.Ancestors == null || node.Ancestors.Count == 0)
            {
                if (node.RevInfo.ParentId == -1)
                    root = node.RevInfo;
                else
                    terminalRevs.Add(node.RevInfo);
                return;
            }

            Dictionary<string, int> newEntries = new Dictionary<string, int>();

            ChildItem[] currentContent = GetDirContent(
                itemHandler, repId, node.RevInfo.Id, directoriesContent);

            // More than one ancestor means this revision is a merge result, which is stored on
            // every entry it resolves.
            bool bMerge = node.Ancestors.Count > 1;
            // newEntries counts, per pending name, how many ancestors it shows a change against.
            foreach (AnnotateNode ancestor in node.Ancestors)
            {
                ChildItem[] ancestorContent = GetDirContent(
                    itemHandler, repId, ancestor.RevInfo.Id, directoriesContent);

                int startTime = StatTimer.GetTime();
                List<ChildrenItemChange> diffs =
                    DirectoryDiff.CalculateDirectoryChanges(ancestorContent, currentContent);
                StatTimer.UpdateTimer(
                    StatTimer.KnownTimers.timerDifferences, startTime);

                startTime = StatTimer.GetTime();
                CalculateNewEntries(diffs, newEntries, pendingEntries);
                StatTimer.UpdateTimer(
                    StatTimer.KnownTimers.timerNewEntries, startTime);
            }

            foreach (KeyValuePair<string, int> newEntry in newEntries)
            {
                // Only names that changed against every ancestor were introduced here. Example:
                // with two ancestors, 'b.cs' changed against both counts 2 and is credited here
                // with IsMergeDstRev true; changed against one counts 1 and stays pending for an
                // older node.
                if (newEntry.Value != node.Ancestors.Count)
                    continue;

                int index;
                if (pendingEntries.TryGetValue(newEntry.Key, out index))
                {
                    AnnotateInfo entryInfo = entriesInfo[index];
                    entryInfo.Rev = node.RevInfo;
                    entryInfo.IsMergeDstRev = bMerge;
                    pendingEntries.Remove(newEntry.Key);
                }
            }
        }

        static void CalculateNewEntries(
            List<ChildrenItemChange> diffs,
            Dictionary<string, int> newEntries,
            Dictionary<string, int> pendingEntries)
        {
            // A null diff list contributes no counts.
            if (diffs == null)
                return;

            foreach (ChildrenItemChange diff in diffs)
            {
                // Unchanged entries and permission-only changes don't count as introducing the
                // entry.
                if (diff.Type == ChildrenItemChangeType.NoChange ||
                    diff.Type == ChildrenItemChangeType.ModifiedFilePerm)
                    continue;

                // Names already attributed are skipped, so they never get a count.
                if (!pendingEntries.ContainsKey(diff.Name))
                    continue;

                int numDiffs;
                if (newEntries.TryGetValue(diff.Name, out numDiffs))
                {
                    newEntries[diff.Name] = numDiffs + 1;
                }
                else
                    newEntries.Add(diff.Name, 1);
            }
        }

        static ChildItem[] GetDirContent(
            IItemHandler itemHandler,
            RepId repId,
            long revId,
            Dictionary<long, ChildItem[]> directoriesContent)
        {
            ChildItem[] dirContent;
            // A cache hit returns the same array instance that other callers share.
            if (directoriesContent.TryGetValue(revId, out dirContent))
                return dirContent;

            int startTime = StatTimer.GetTime();
            dirContent = itemHandler.GetRevisionChildren(repId, revId);
            StatTimer.UpdateTimer(
                StatTimer.KnownTimers.timerGetObjectData, startTime);

            // The amount recorded is the number of children in the listing.
            StatTimer.AddAmount(
                StatTimer.KnownAmounts.DownloadedDataSize,
                dirContent.Length);

            directoriesContent.Add(revId, dirContent);
            return dirContent;
        }
    }
}
