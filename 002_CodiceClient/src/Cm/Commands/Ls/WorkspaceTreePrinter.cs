/*
 * Lists a workspace path by merging the controlled workspace tree with what is on disk. Tree
 * children are printed as controlled items, and disk entries with no tree counterpart are printed
 * as private items. Each directory's own entries are printed before any recursion when the options
 * ask for it. Symlinks are passed to NodePrinter.PrintSymlink. When the listed root turns out to
 * be a symlink whose printed path differs, listing continues with the target's tree or files
 * instead. Revision and item GUIDs come from WorkspaceTreeGuidRetriever, which Print initializes
 * from the root only when GUID output is requested.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.Client.Common;
using Codice.Client.Commands.WkTree;
using Codice.CM.Common;
using IWorkspaceTreeHandler = Codice.Client.Commands.IWorkspaceTreeHandler;

namespace Codice.Client.Cm.Commands.Ls
{
    internal class WorkspaceTreePrinter
    {
        internal WorkspaceTreePrinter(WorkspaceInfo wkInfo, NodePrinter nodePrinter, LsPrinterOptions printerOptions)
        {
            mWkInfo = wkInfo;
            mNodePrinter = nodePrinter;
            mPrinterOptions = printerOptions;
        }
        internal void Print(WorkspaceTreeNode root, string path)
        {
            if (LsPrinterParams.PrintGuids(mPrinterOptions))
            {
                // The retriever is seeded from this root, so GUID lookups further down work
                // against this tree.
                mRetriever.Init(root);
            }

            // Directories are shown as ".", while other items show their own name.
            string originalName = ".";
            // The disk node is read before branching because both the private and the controlled
            // paths need it.
            FsNode fsNode = mFsReader.GetFsNodeFromPath(path);

            bool bRecurse = LsPrinterParams.PrintRecursive(mPrinterOptions);

            if (root == null)
            {
                // Didn't find anything in the metadata, so just print the directory
                if (fsNode.IsMissing)
                    throw new CmException("ITEM_NOT_FOUND", path);

                if (!fsNode.IsDir)
                    originalName = fsNode.Name;

                // PrintPrivateItem returns a path different from the one given only when it prints
                // a symlink. The listing then moves to the target's children.
                string privatePath = PrintPrivateItem(path, originalName, fsNode);

                // symlink case
                if (privatePath != path)
                {
                    PrintTargetChildren(privatePath);
                    return;
                }

                PrintPrivates(path, fsNode, bRecurse);
                return;
            }

            // Non-directory revisions keep the last path segment as their name, while directories are
            // shown as ".".
            if (root.RevInfo.Type != EnumRevisionType.enDirectory)
                originalName = Path.GetFileName(path);

            string controlledPath = PrintControlledItem(path, root, originalName, fsNode);

            // symlink case
            if (controlledPath != path)
            {
                PrintTargetChildren(controlledPath);
                return;
            }

            // Non-symlink roots list their children in place.
            PrintControlleds(controlledPath, root, bRecurse);
        }

        void PrintTargetChildren(string targetPath)
        {
            // The target is looked up again because it may be controlled or private, independently
            // of the link itself.
            WorkspaceTreeNode targetRoot =
                mTreeHandler.GetWorkspaceTree(mWkInfo, targetPath);

            FsNode targetFs =
                mFsReader.GetFsNodeFromPath(targetPath);

            bool bRecurse = LsPrinterParams.PrintRecursive(mPrinterOptions);

            if (targetRoot == null)
            {
                PrintPrivates(targetPath, targetFs, bRecurse);
                return;
            }

            PrintControlleds(targetPath, targetRoot, bRecurse);
        }

        /// <summary>
        /// Non-directory nodes have no children to list. Children are sorted by name so output order
        /// does not depend on the order of the tree.
        /// </summary>
        void PrintControlleds(string path, WorkspaceTreeNode node, bool bRecurse)
        {
            if (node.RevInfo.Type != EnumRevisionType.enDirectory)
                return;

            // Disk entries are keyed by name. A null result becomes an empty map so that the
            // matching and removal below still work.
            Dictionary<string, FsNode> fsNameToFsNode =
                mFsReader.GetNodesHashed(path)
                ?? new Dictionary<string, FsNode>(0); // don't ever return null

            List<WorkspaceTreeNode> children = node == null || node.Children == null ?
                new List<WorkspaceTreeNode>() :
                new List<WorkspaceTreeNode>(node.Children);

            children.Sort(mLsTreeComparer);

            foreach (WorkspaceTreeNode child in children)
            {
                string childPath = Path.Combine(path, child.Name);

                // FindFsNode returns a node whose IsMissing flag marks a controlled item that is
                // absent on disk.
                FsNode childFs = FsReader.FindFsNode(fsNameToFsNode, child.Name);

                // Xlinked children are displayed by their readable xlink spec instead of their
                // name.
                string modifiedChildName = GetModifiedChildName(child);

                PrintControlledItem(childPath, child, modifiedChildName, childFs);

                if (childFs.IsMissing)
                    continue;

                // if we found the fs node, remove it so the diff generates only private nodes
                fsNameToFsNode.Remove(child.Name);
            }

            // Whatever is left in the map after matching exists only on disk, so it is printed as
            // private.
            foreach (FsNode privateNode in fsNameToFsNode.Values)
            {
                string privatePath = Path.Combine(path, privateNode.Name);
                PrintPrivateItem(privatePath, privateNode.Name, privateNode);
            }

            // Recursion starts only after the whole level has printed, so each directory's entries
            // come before its subdirectories' contents.
            if (!bRecurse)
                return;

            foreach (var child in children)
            {
                string childPath = Path.Combine(path, child.Name);
                PrintControlleds(childPath, child, bRecurse);
            }

            if (fsNameToFsNode.Count == 0)
                return;

            // Private subdirectories have no tree, so they are walked as disk-only trees.
            foreach (FsNode fsNode in fsNameToFsNode.Values)
            {
                var childPath = Path.Combine(path, fsNode.Name);
                PrintPrivates(childPath, fsNode, bRecurse);
            }
        }

        string GetModifiedChildName(WorkspaceTreeNode child)
        {
            if (XlinkWorkspaceTreeNode.IsXlinkWkNode(child))
                return GetXlinkChildName(child);

            return child.Name;
        }

        void PrintPrivates(string path, FsNode fsNode, bool bRecursive)
        {
            // Non-directories, and directories with an empty or null listing, add nothing.
            if (!fsNode.IsDir) return;

            IReadOnlyList<FsNode> files = mFsReader.GetNodes(path);
            if (files == null || files.Count == 0) return;

            string childPath;

            foreach (FsNode child in files)
            {
                childPath = Path.Combine(path, child.Name);
                PrintPrivateItem(childPath, child.Name, child);
            }

            if (!bRecursive)
                return;

            foreach (FsNode child in files)
            {
                childPath = Path.Combine(path, child.Name);

                PrintPrivates(childPath, child, bRecursive);
            }
        }

        string PrintPrivateItem(
            string path,
            string name,
            FsNode fsNode)
        {
            if (fsNode.IsSymlink)
                return PrintSymlink(null, path, name, fsNode);

            mNodePrinter.PrintPrivate(path, name, fsNode);
            return path;
        }

        string PrintControlledItem(
            string path,
            WorkspaceTreeNode node,
            string name,
            FsNode fsNode)
        {
            // workspace roots are never symlinked because the root
            // is the symlink target, hence mWkInfo.ClientPath
            if (fsNode.IsSymlink && !PathHelper.IsSamePath(path, mWkInfo.ClientPath))
                return PrintSymlink(node, path, name, fsNode);

            // Both the revision GUID and the item GUID are looked up, and each becomes Guid.Empty
            // when the node has no revision info.
            mNodePrinter.PrintControlled(
                path, name, node.RevInfo, node.RepSpec,
                fsNode.Protection, GetGuid(node.RepSpec, node.RevInfo),
                GetItemGuid(node.RepSpec, node.RevInfo));

            return path;
        }

        string PrintSymlink(
            WorkspaceTreeNode node,
            string path,
            string name,
            FsNode fsNode)
        {
            RevisionInfo rev = null;
            RepositorySpec repSpec = null;

            if (node != null)
            {
                rev = node.RevInfo;
                repSpec = node.RepSpec;
            }

            // When the target cannot be resolved, the tree lookup is skipped and the printer
            // receives a null target tree.
            bool isSymlinkValid = Platform.TryGetSymlinkTargetAndResolveFinalPath(
                path, out string symlinkTarget, out string finalTargetPath);

            WorkspaceTreeNode symlinkTargetWkTree = null;

            if (isSymlinkValid)
                symlinkTargetWkTree = mTreeHandler.GetWorkspaceTree(mWkInfo, finalTargetPath);

            // NodePrinter decides which path to return. Callers compare it with the original path
            // to decide whether to follow the target.
            string itemPath = mNodePrinter.PrintSymlink(
                path, name, fsNode, symlinkTargetWkTree,
                finalTargetPath, symlinkTarget,
                rev, repSpec);

            return itemPath;
        }

        string GetXlinkChildName(WorkspaceTreeNode node)
        {
            var xlink = XlinkWorkspaceTreeNode.GetXlink(node);

            // If no xlink can be read from the node, its plain name is used instead.
            if (xlink == null)
                return node.Name;

            return xlink.GetReadableSpec();
        }

        Guid GetGuid(RepositorySpec spec, RevisionInfo revInfo)
        {
            if (revInfo == null)
                return Guid.Empty;

            return mRetriever.GetGuid(spec, revInfo.Id);
        }

        Guid GetItemGuid(RepositorySpec spec, RevisionInfo revInfo)
        {
            if (revInfo == null)
                return Guid.Empty;

            return mRetriever.GetGuid(spec, revInfo.ItemId);
        }

        class LsTreeComparer : IComparer<WorkspaceTreeNode>
        {
            public int Compare(WorkspaceTreeNode x, WorkspaceTreeNode y)
            {
                // Names are compared with string.Compare's default culture-sensitive comparison.
                return string.Compare(x.Name, y.Name);
            }
        }

        static IComparer<WorkspaceTreeNode> mLsTreeComparer = new LsTreeComparer();

        WorkspaceInfo mWkInfo;
        FsReader mFsReader = new FsReader();
        WorkspaceTreeGuidRetriever mRetriever = new WorkspaceTreeGuidRetriever();
        /// <summary>
        /// The tree handler is taken from the shared connection when the printer is constructed.
        /// </summary>
        IWorkspaceTreeHandler mTreeHandler = CmConnection.Get().GetWorkspaceTreeHandler();
        NodePrinter mNodePrinter;
        LsPrinterOptions mPrinterOptions;
    }
}
