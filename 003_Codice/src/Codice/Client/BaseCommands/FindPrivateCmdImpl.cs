/*
 * Finds private items: entries on disk that have no node in the workspace tree. FindPrivate keeps
 * the exclusion flag and the result list in instance fields and resets both on each call, so one
 * instance cannot run overlapping searches. PrintPrivatesOnPath matches each disk entry by name
 * against the tree's children. Matched directories are descended; unmatched entries are reported
 * and, if requested, explored by BrowsePrivates, which reports everything below them without
 * consulting the tree. Every reported path passes through the ignore filter and then goes to the
 * result list, DisplayObject and NotifyMessage.
 */
using System.Collections.Generic;
using System.IO;

using Codice.Client.Common;
using Codice.Client.Commands;
using Codice.Client.Commands.WkTree;
using Codice.Client.BaseCommands;
using Codice.Client.BaseCommands.Config;
using Codice.CM.Common;
using Codice.LogWrapper;

namespace Codice.Client.BaseCommands
{
    public class FindPrivateCmdImpl : CmdImpl
    {
        public FindPrivateCmdImpl(ICmdNotifier notifier)
            : base(notifier)
        {}

        public List<string> FindPrivate(
            WorkspaceInfo wkInfo,
            string path, bool bRecurse,
            bool bCheckExcluded, bool bRecusePrivates)
        {
            // Both fields are reset here because the helper methods read them rather than taking
            // them as parameters.
            mbCheckExcluded = bCheckExcluded;
            mPrivatesList = new List<string>();

            path = Platform.GetPath(path);

            IWorkspaceTreeHandler wkTreeHandler = CmConnection.Get().GetWorkspaceTreeHandler();

            WorkspaceTreeNode wkNode = wkTreeHandler.GetWorkspaceTree(
                wkInfo, path, bRecurse);

            PrintPrivatesOnPath(path, wkNode, bRecurse, bRecusePrivates);

            return mPrivatesList;
        }

        void PrintPrivatesOnPath(string path,
            WorkspaceTreeNode wkTreeNode, bool bRecurse, bool bRecursePrivates)
        {
            // An ignored directory prunes its whole subtree, but only when exclusion checking was
            // requested.
            if (IsIgnored(path))
                return;

            // Both a missing node and a node with no children leave nothing tracked to match
            // against, so the disk contents are handled as private.
            if (wkTreeNode == null || !wkTreeNode.HasChildren)
            {
                // If we reached a local (not in wktree) path that is not ignored,
                // we simply browse the entire path private (recurse it)
                // if requested by the user and don't worry about WK trees etc
                BrowsePrivates(path, bRecurse, bRecursePrivates);
                return;
            }

            FsReader freader = new FsReader();

            IReadOnlyList<FsNode> dirInfos = freader.GetNodes(path);
            // An unreadable directory ends this level silently.
            if (dirInfos == null)
                return;

            foreach (FsNode item in dirInfos)
            {
                WorkspaceTreeNode wkChildTreeNode = null;

                bool bIsDir = item.IsDir;

                // Each disk entry scans the tree children linearly, so the cost at a level is the
                // number of entries times the number of children.
                foreach (WorkspaceTreeNode node in wkTreeNode.Children)
                {
                    if (PathHelper.IsSameCleanPath(item.Name, node.Name))
                    {
                        wkChildTreeNode = node;
                        break;
                    }
                }

                if (wkChildTreeNode != null)
                {
                    // Matched entries are never reported, and a matched file needs no further
                    // work.
                    if (bIsDir && bRecurse)
                        PrintPrivatesOnPath(
                            Path.Combine(path, wkChildTreeNode.Name),
                            wkChildTreeNode,
                            true,
                            bRecursePrivates);
                }
                else
                {
                    // The unmatched entry itself is always offered for reporting; its contents are
                    // browsed only when both bRecurse and bRecursePrivates are set.
                    PrintPrivate(Path.Combine(path, item.Name));

                    if (bIsDir && bRecurse && bRecursePrivates)
                        BrowsePrivates(Path.Combine(path, item.Name), true, true);
                }
            }
        }

        void BrowsePrivates(string path, bool bRecurse, bool bRecursePrivates)
        {
            if (IsIgnored(path))
                return;

            FsReader freader = new FsReader();

            IReadOnlyList<FsNode> dirInfos = freader.GetNodes(path);
            if (dirInfos == null)
                return;

            foreach (FsNode item in dirInfos)
            {
                string newPath = Path.Combine(path, item.Name);

                // For example, a private directory tmp holding a.txt reports tmp first, then
                // tmp/a.txt, but only when recursing into privates.
                PrintPrivate(newPath);

                if (bRecurse && item.IsDir && bRecursePrivates)
                    BrowsePrivates(newPath, true, true);
            }
        }

        void PrintPrivate(string entry)
        {
            if (!IsIgnored(entry))
            {
                DoPrintPrivate(entry);
            }
        }

        bool IsIgnored(string path)
        {
            // When exclusion checking is off, nothing counts as ignored.
            return mbCheckExcluded && mIgnored.IsIgnored(path);
        }

        /// <summary>
        /// Each private entry reaches the caller in three ways: the returned list, DisplayObject
        /// and NotifyMessage.
        /// </summary>
        void DoPrintPrivate(string entry)
        {
            mPrivatesList.Add(entry);

            DisplayObject(entry);

            NotifyMessage(entry);
        }

        bool mbCheckExcluded;

        List<string> mPrivatesList;

        readonly IgnoredFilesFilter mIgnored =
            new IgnoredFilesFilter(GlobalConfig.Instance, true);
    }
}
