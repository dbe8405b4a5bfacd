/*
 * Writes a BranchHistory tree as text lines through the notifier. A header is printed only in
 * human-readable mode. The nodes are then walked depth-first from the first node: each node's own
 * line, then its NextNode chain, then its child nodes, and finally an end-of-branch line if the
 * node ends a branch. Lines use format strings from BranchHistoryTitles, choosing human or machine
 * layouts, and dates use the given format or DateTime's default ToString.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.Client.BaseCommands;
using Codice.Client.BaseCommands.BranchExplorer.Tree;
using Codice.Client.Commands;

namespace Codice.Client.Cm.Commands
{
    class BranchHistoryPrinter
    {
        internal BranchHistoryPrinter(
            ICmdNotifier cmdNotifier,
            BranchHistory history,
            RepositorySpec repSpec,
            string dateFormat,
            bool isMachineReadable)
        {
            mCmdNotifier = cmdNotifier;
            mHistory = history;
            mDateFormat = dateFormat;
            mIsMachineReadable = isMachineReadable;
            mNameProvider = new BranchHistoryNameProvider(repSpec);
        }

        internal void PrintResults()
        {
            PrintHeader();
            PrintRecursive(mHistory.FirstNode);
        }

        /// <summary>
        /// Short codes for merge kinds in merged end-of-branch lines; any value not listed falls
        /// back to "M?", the same as Unknown.
        /// </summary>
        static string GetMergeLinkType(MergeType mergeType)
        {
            switch (mergeType)
            {
                case MergeType.Unknown: return "M?";
                case MergeType.Ignored: return "M?i";
                case MergeType.Interactive: return "M";
                case MergeType.Automatic: return "A";
                case MergeType.FFMerge: return "FF";
                case MergeType.Forced: return "F";
            }

            return "M?";
        }

        void PrintHeader()
        {
            if (mIsMachineReadable)
                return;

            mCmdNotifier.NotifyMessage(BranchHistoryTitles.GetHumanReadableTitle());
            mCmdNotifier.NotifyMessage(BranchHistoryTitles.GetLine());
        }

        /// <summary>
        /// NextNode is printed before the children, so a node's end-of-branch line comes after
        /// everything reachable from it. Recursion depth grows with the length of NextNode chains
        /// and with nesting.
        /// </summary>
        void PrintRecursive(BranchHistoryNode node)
        {
            if (node == null)
                return;

            // Start-of-branch nodes print the history's first branch name. Other nodes look up
            // their changeset in EntryCsets, which must contain the node.
            mCmdNotifier.NotifyMessage(
                node.IsStartOfBranch ?
                    GetStartOfBranchEntry(node) :
                    GetChangesetEntry(mHistory.EntryCsets[node], node.EntryLabels));

            PrintRecursive(node.NextNode);

            foreach (BranchHistoryNode child in node.ChildNodes)
                PrintRecursive(child);

            if (node.EndOfBranch)
            {
                mCmdNotifier.NotifyMessage(GetEndorBranchEntry(node));
            }
        }

        /// <summary>
        /// Always uses mHistory.FirstBranch, whatever the node, so every start entry shows the same
        /// name.
        /// </summary>
        string GetStartOfBranchEntry(BranchHistoryNode node)
        {
            if (!mIsMachineReadable)
            {
                return string.Format(
                    BranchHistoryTitles.GetHumanReadableBranchEntryFormat(),
                    mHistory.FirstBranch.Name);
            }

            return BranchHistoryTitles.GetMachineReadableBranchEntryFormat(
                mHistory.FirstBranch.Name);
        }

        string GetChangesetEntry(
            ChangesetInfo changeset,
            IList<MarkerInfo> labels)
        {
            string entryFormat = BranchHistoryTitles.GetHumanReadableChangesetEntryFormat();

            if (mIsMachineReadable)
                entryFormat = BranchHistoryTitles.GetMachineReadableChangesetEntryFormat();

            // Arguments in order: the date, the changeset id with labels, the owner, and the
            // comment, with a null comment becoming empty.
            return string.Format(entryFormat,
                mDateFormat == null ?
                    changeset.DateTime.ToString() :
                    changeset.DateTime.ToString(mDateFormat),
                mNameProvider.GetLabeledChangesetName(changeset, labels),
                changeset.Owner,
                changeset.Comment == null ?
                    string.Empty :
                    changeset.Comment);
        }

        /// <summary>
        /// Human mode separates merged nodes, which show the merge date and a merge code, from
        /// abandoned ones, which show the end-of-branch date. Machine mode returns a fixed
        /// end-of-branch entry that carries no node data.
        /// </summary>
        string GetEndorBranchEntry(BranchHistoryNode node)
        {
            if (!mIsMachineReadable)
            {
                if (node.IsMerged)
                {
                    // Falls back to the end-of-branch date when no merge date was recorded.
                    System.DateTime mergeDateTime = node.MergeDate != null ? (System.DateTime)node.MergeDate : node.EndOfBranchDate;

                    return string.Format(
                       BranchHistoryTitles.GetHumanReadableMergedFormat(),
                       mDateFormat == null ?
                          mergeDateTime.ToString() :
                          mergeDateTime.ToString(mDateFormat),
                       mNameProvider.GetLabeledChangesetNameWithBranch(mHistory.EntryCsets[node], node.EntryLabels),
                       node.EntryOwner,
                       GetMergeLinkType(node.MergeType));
                }

                return string.Format(
                       BranchHistoryTitles.GetHumanReadableAbandonedFormat(),
                       mDateFormat == null ?
                          node.EndOfBranchDate.ToString() :
                          node.EndOfBranchDate.ToString(mDateFormat),
                       mNameProvider.GetLabeledChangesetNameWithBranch(mHistory.EntryCsets[node], node.EntryLabels),
                       node.EntryOwner);
            }

            return BranchHistoryTitles.GetMachineReadableEndOfBranchEntryFormat();
        }

        ICmdNotifier mCmdNotifier;

        BranchHistory mHistory;
        string mDateFormat;
        bool mIsMachineReadable;

        BranchHistoryNameProvider mNameProvider;
    }
}
