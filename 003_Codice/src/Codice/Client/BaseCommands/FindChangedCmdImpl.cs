/*
 * Finds the workspace items that differ from what the workspace tree records. FindChanged fetches
 * the tree for one path and hands it to ProcessChangedOnPath, which walks it level by level. Every
 * level appends to a single ChangedItem list that is shared across the recursion, and also passes
 * each hit to DisplayObject. A checked-out item counts as changed unless OnlyChanged is set. Other
 * files are compared with the disk through ChangedFileChecker, by content when CheckContent is
 * set. Subdirectories are visited in a second pass, with DontCheckRoot added so that no node is
 * judged twice.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;

using Codice.Client.Commands;
using Codice.Client.Commands.WkTree;
using Codice.Client.Common;
using Codice.Client.BaseCommands;
using Codice.Client.BaseCommands.Config;
using Codice.CM.Common;

using Codice.LogWrapper;

namespace Codice.Client.BaseCommands
{
    public class FindChangedCmdImpl : CmdImpl
    {
        public FindChangedCmdImpl(ICmdNotifier notifier)
            : base(notifier)
        {}

        public IList FindChanged(
            WorkspaceInfo wkInfo,
            string path,
            FindChangedModifiers flags)
        {
            // The resolved path is used both to fetch the tree and as the base of every child path
            // built below.
            path = Platform.GetSymLinkPath(path);

            IWorkspaceTreeHandler wkTreeHandler = CmConnection.Get().GetWorkspaceTreeHandler();

            // The TickCount timings only feed the debug log and never affect the result.
            int startTime = Environment.TickCount;

            // The tree is fetched to full depth only when RecurseInfinite is set, so without it
            // the second pass has no subdirectories to descend.
            WorkspaceTreeNode wkTreeNode = wkTreeHandler.GetWorkspaceTree(wkInfo, path,
                (flags & FindChangedModifiers.RecurseInfinite) == FindChangedModifiers.RecurseInfinite);

            mLog.DebugFormat("Time retrieving wktree {0} ms",
                Environment.TickCount - startTime);

            startTime = Environment.TickCount;

            List<ChangedItem> changedItems = new List<ChangedItem>();
            // The list is filled in place at every level, so it ends up in traversal order: a
            // directory's changed files come before those of its subdirectories.
            ProcessChangedOnPath(
                path, wkTreeNode, wkInfo.IsDynamic, flags, changedItems);

            mLog.DebugFormat("Time finding changed {0} ms",
                Environment.TickCount - startTime);

            return changedItems;
        }

        void ProcessChangedOnPath(
            string path,
            WorkspaceTreeNode wkTreeNode, bool bIsVfs,
            FindChangedModifiers flags, List<ChangedItem> changedItems)
        {
            // A path with no tree node reports nothing and does not recurse.
            if (wkTreeNode == null)
                return;

            // Recursive calls set DontCheckRoot, because the parent's loop has already judged this
            // directory node as one of its children.
            if (CheckRoot(flags))
            {
                // A checked-out root is reported without looking at the disk, unless OnlyChanged
                // limits the output to items that are not checked out.
                if (wkTreeNode.RevInfo.CheckedOut)
                {
                    if (!((flags & FindChangedModifiers.OnlyChanged) == FindChangedModifiers.OnlyChanged))
                    {
                        ProcessChanged(
                            path, Path.GetDirectoryName(path),
                            wkTreeNode, changedItems);
                    }
                }
                else if (wkTreeNode.RevInfo.Type != EnumRevisionType.enNone)
                {
                    // Only a root with a known revision type is compared; its stored local info is
                    // checked against the item on disk.
                    bool bChanged = ChangedFileChecker.IsChanged(
                        wkTreeNode.LocalInfo, path, bIsVfs,
                        (flags & FindChangedModifiers.CheckContent) == FindChangedModifiers.CheckContent);

                    if (bChanged)
                    {
                        ProcessChanged(
                            path, Path.GetDirectoryName(path),
                            wkTreeNode, changedItems);
                    }
                }
            }

            //if no recurse, return
            if ((!wkTreeNode.HasChildren) || ((flags & FindChangedModifiers.RecurseZero) == FindChangedModifiers.RecurseZero))
                return;

            // The directory is read once and hashed by name, so that each child lookup below
            // avoids a separate disk call. An empty or unreadable listing ends this level,
            // including the recursion into subdirectories.
            Dictionary<string, Common.FsNode> fsNodesHashed = mFsReader.GetNodesHashed(path);
            if (fsNodesHashed == null || fsNodesHashed.Count == 0)
                return;

            foreach (WorkspaceTreeNode node in wkTreeNode.Children)
            {
                // Children without revision info cannot be judged, so they are skipped.
                if (node == null || node.RevInfo == null)
                    continue;

                string pathChild = Path.Combine(path, node.Name);

                // Cloaked children are not reported in this pass.
                if (mCloakedFilesFilter.IsCloaked(pathChild))
                    continue;

                if (node.RevInfo.CheckedOut)
                {
                    if (!((flags & FindChangedModifiers.OnlyChanged) == FindChangedModifiers.OnlyChanged))
                    {
                        ProcessChanged(pathChild, path, node, changedItems);
                    }
                }
                else
                {
                    // Directories that are not checked out are not compared here; their contents
                    // are handled by the recursion below.
                    if (node.RevInfo.Type == EnumRevisionType.enDirectory)
                        continue;

                    // An entry that the tree knows but the disk listing lacks is skipped rather
                    // than reported as changed.
                    Common.FsNode fsNode = FsReader.FindFsNode(fsNodesHashed, node.Name);
                    if (fsNode.IsMissing)
                        continue;

                    // The disk node that was already read is reused, so this check needs no extra
                    // file system lookup per file.
                    bool bChanged = ChangedFileChecker.IsChangedFsNode(
                        node.LocalInfo, pathChild, fsNode, bIsVfs,
                        (flags & FindChangedModifiers.CheckContent) == FindChangedModifiers.CheckContent);

                    if (bChanged)
                    {
                        ProcessChanged(pathChild, path, node, changedItems);
                    }
                }
            }

            // Drops this level's listing before descending, so it is not held during the deeper
            // recursion.
            fsNodesHashed = null;

            foreach (WorkspaceTreeNode node in wkTreeNode.Children)
            {
                if (IsRecursiveAndDirectory(flags, node))
                {
                    // flags is a value parameter, so the caller's copy is untouched. The flag
                    // stays set for the remaining siblings, which is harmless because it only
                    // disables the root check.
                    flags |= FindChangedModifiers.DontCheckRoot;

                    ProcessChangedOnPath(
                        Path.Combine(path, node.Name), node, bIsVfs, flags, changedItems);
                }
            }
        }

        bool IsRecursiveAndDirectory(FindChangedModifiers flags, WorkspaceTreeNode node)
        {
            return (flags & FindChangedModifiers.RecurseInfinite) == FindChangedModifiers.RecurseInfinite
                && node.RevInfo.Type == EnumRevisionType.enDirectory;
        }

        bool CheckRoot(FindChangedModifiers flags)
        {
            return !((flags & FindChangedModifiers.DontCheckRoot) == FindChangedModifiers.DontCheckRoot);
        }

        /// <summary>
        /// Reports the item twice over: once in the result list and once through DisplayObject, so
        /// output appears as soon as an item is found.
        /// </summary>
        void ProcessChanged(
            string path, string parentPath,
            WorkspaceTreeNode node,
            List<ChangedItem> changedItems)
        {
            ChangedItem item = GetChangedItem(path, parentPath, node);

            changedItems.Add(item);
            DisplayObject(item);
        }

        /// <summary>
        /// The item holds only the full local path and its tree node.
        /// </summary>
        ChangedItem GetChangedItem(
            string path, string parentPath,
            WorkspaceTreeNode node)
        {
            ChangedItem result = new ChangedItem();
            result.Path = path;
            result.WkNode = node;

            return result;
        }

        CloakedFilesFilter mCloakedFilesFilter =
            new CloakedFilesFilter(GlobalConfig.Instance, true);

        Common.FsReader mFsReader = new Common.FsReader();

        static readonly ILog mLog = LogManager.GetLogger("FindChanged");
    }

    /// <summary>
    /// Pairs a full local path with its tree node, so callers can read revision and local info
    /// without another lookup.
    /// </summary>
    public class ChangedItem
    {
        public string Path;
        public WorkspaceTreeNode WkNode;
    }
}
