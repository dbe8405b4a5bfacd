/*
 * Walks a tree of repository nodes depth-first and hands each one to NodePrinter, adding private
 * entries from disk when requested. Each node carries two paths: path on disk, and cmPath. cmPath
 * is used to look up repository info in mTreeContent, and it replaces the disk path in output when
 * the options ask for it. Children are visited in name order. After them, any file system entries
 * in the same directory that matched no child are printed as private. Xlink nodes are shown by
 * their readable spec; unresolved ones print as not loaded and are not descended into.
 */
using Codice.Client.Common;
using Codice.Client.Commands;
using Codice.Client.Commands.Xlinks;
using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Tree;

namespace Codice.Client.Cm.Commands.Ls
{
    internal class SelectorTreePrinter
    {
        internal SelectorTreePrinter(
            TreeContent treeContent,
            WorkspaceInfo wkInfo,
            NodePrinter nodePrinter,
            LsPrinterOptions printerOptions)
        {
            mTreeContent = treeContent;
            mWkInfo = wkInfo;
            mNodePrinter = nodePrinter;
            mPrinterOptions = printerOptions;
        }

        internal void Print(TreeNode root, string path, string cmPath)
        {
            // The GUID retriever is initialised for the tree only when GUID fields are requested,
            // before any node is printed.
            if (LsPrinterParams.PrintGuids(mPrinterOptions))
                mRetriever.Init(mTreeContent, cmPath);

            // A directory root is listed as "." along with its contents; a file root prints a
            // single entry named after the last part of cmPath.
            if (root.IsDirectory())
            {
                PrintNode(root, ".", path, cmPath);
                return;
            }

            RepositoryInfo repInfo = GetRepInfo(cmPath);
            mNodePrinter.PrintControlled(
                LsPrinterParams.PrintCmPathOnly(mPrinterOptions) ? cmPath : path,
                MergePathOperations.GetName(cmPath),
                root.RevInfo, repInfo.GetRepSpec(), root.ItemFSProtection,
                GetGuid(repInfo, root.RevInfo),
                GetItemGuid(repInfo, root.RevInfo));
        }

        void PrintNode(TreeNode node, string name, string path, string cmPath)
        {
            RepositoryInfo repInfo = GetRepInfo(cmPath);

            string cmPathOrPath = path;
            if (LsPrinterParams.PrintCmPathOnly(mPrinterOptions))
            {
                cmPathOrPath = cmPath;
            }

            // An unresolved xlink is passed with no revision or repository, which NodePrinter
            // reports as not loaded, and its children are skipped.
            if (XlinkTreeNode.IsXlinkNode(node))
            {
                name = GetXlinkChildName(node);
                if (IsUnresolvedXlink(node))
                {
                    mNodePrinter.PrintControlled(
                        cmPathOrPath,
                        name,
                        null,
                        null,
                        node.ItemFSProtection,
                        System.Guid.Empty,
                        System.Guid.Empty);
                    return;
                }
            }
            mNodePrinter.PrintControlled(
                cmPathOrPath, name, node.RevInfo, repInfo.GetRepSpec(),
                node.ItemFSProtection,
                GetGuid(repInfo, node.RevInfo),
                GetItemGuid(repInfo, node.RevInfo));

            System.Collections.Generic.Dictionary<string, FsNode> indexedChildren = null;

            bool bShowPrivates = LsPrinterParams.PrintPrivates(mPrinterOptions);

            // only containers include private files or
            // directories, so don't bother querying the file system.
            if (bShowPrivates && IsContainerNode(node))
                indexedChildren = mFsReader.GetNodesHashed(path);

            bool bIsRecursive = LsPrinterParams.PrintRecursive(mPrinterOptions);

            // if the node has no children is because the directory was never listed,
            // therefore, we should display the private elements
            if (node.Children == null)
            {
                if (bIsRecursive && bShowPrivates)
                    mNodePrinter.PrintPrivateFsNodes(path, indexedChildren);

                return;
            }

            System.Collections.Generic.List<TreeNode> sortedChildren =
                node.GetChildrenCopy();

            // LsSelectorComparer orders by name with String.Compare, which is culture-sensitive
            // rather than ordinal.
            sortedChildren.Sort(mLsSelectorComparer);

            foreach (TreeNode child in sortedChildren)
            {
                // The repository path is joined through GetPathWithSlash, while the disk path uses
                // the platform's Path.Combine.
                string childCmPath =  PathHelper.GetPathWithSlash(cmPath) + child.Name;
                string childPath = System.IO.Path.Combine(path, child.Name);
                PrintNode(child, child.Name, childPath, childCmPath);

                // Removing each controlled child's name leaves only private entries in the map;
                // Remove on a name with no disk entry simply returns false.
                if (bShowPrivates && indexedChildren != null)
                    indexedChildren.Remove(child.Name);
            }

            // Private entries are printed after all controlled children, not merged into the name
            // order; for non-container nodes the map is null and nothing prints.
            if (bShowPrivates)
                mNodePrinter.PrintPrivateFsNodes(path, indexedChildren);
        }

        string GetXlinkChildName(TreeNode node)
        {
            // An xlink that is not a ClientXlink falls back to the node's own name and is treated
            // as resolved.
            ClientXlink clientXlink = XlinkTreeNode.GetXlink(node) as ClientXlink;

            if (clientXlink == null)
                return node.Name;

            return clientXlink.GetReadableSpec();
        }

        bool IsUnresolvedXlink(TreeNode node)
        {
            ClientXlink clientXlink = XlinkTreeNode.GetXlink(node) as ClientXlink;

            if (clientXlink == null)
                return false;

            return clientXlink.IsUnresolved;
        }

        RepositoryInfo GetRepInfo(string cmPath)
        {
            return mTreeContent.GetRepositoryInfo(cmPath);
        }

        /// <summary>
        /// Nodes without a revision get Guid.Empty without consulting the retriever.
        /// </summary>
        System.Guid GetGuid(RepositoryInfo repInfo, RevisionInfo revInfo)
        {
            if (revInfo == null)
                return System.Guid.Empty;

            return mRetriever.GetGuid(repInfo, revInfo.Id);
        }

        System.Guid GetItemGuid(RepositoryInfo repInfo, RevisionInfo revInfo)
        {
            if (revInfo == null)
                return System.Guid.Empty;
            return mRetriever.GetGuid(repInfo, revInfo.ItemId);
        }

        bool IsContainerNode(TreeNode node)
        {
            // Xlink nodes count as containers, so private entries under them are read from disk
            // too.
            return node.IsDirectory() || node is XlinkTreeNode;
        }

        internal class LsSelectorComparer : System.Collections.Generic.IComparer<Codice.CM.Common.Tree.TreeNode>
        {
            public int Compare(TreeNode x, TreeNode y)
            {
                return System.String.Compare(x.Name, y.Name);
            }
        }

        WorkspaceInfo mWkInfo;
        NodePrinter mNodePrinter;
        LsPrinterOptions mPrinterOptions;
        TreeContent mTreeContent;
        LsSelectorComparer mLsSelectorComparer = new LsSelectorComparer();
        TreeContentGuidRetriever mRetriever = new TreeContentGuidRetriever();
        FsReader mFsReader = new FsReader();
    }
}
