/*
 * Applies a change in which workspace items are loaded to disk or unloaded from it, driven by a
 * configuration tree whose nodes carry a loaded flag and a checked flag. Run first counts the
 * pending operations and bytes into the progress object, then locks the workspace. It walks the
 * tree breadth first, applying each load or unload through DiskUpdater and the workspace tree
 * handler, then asks the downloader to finish pending work. A finally block saves the workspace
 * tree and unlocks. A failure on one item is recorded in the progress and the walk continues.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.Client.BaseCommands;
using Codice.Client.Common;
using Codice.Client.Common.GameUI;
using Codice.Client.Common.WkTree;
using Codice.Client.Commands;
using Codice.Client.Commands.WkTree;
using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.CM.WorkspaceServer;

namespace Codice.Client.GameUI.Update
{
    /// <summary>
    /// Paths handled by Run, in walk order. The workspace root appears in LoadedItems when the root
    /// node itself is a load.
    /// </summary>
    public class ConfigurationUpdatedItems
    {
        public List<string> LoadedItems = new List<string>();
        public List<string> UnloadedItems = new List<string>();
    }

    public class ConfigurationUpdate
    {
        public ConfigurationUpdate(
            WorkspaceInfo wkInfo,
            IUpdateDownloader downloader)
            : this(wkInfo, downloader, new UpdateProgress())
        {
        }

        public ConfigurationUpdate(
            WorkspaceInfo wkInfo,
            IUpdateDownloader downloader,
            UpdateProgress progress)
        {
            mWkInfo = wkInfo;
            mDiskUpdater = new DiskUpdater(downloader, progress);
            mProgress = progress;
        }

        /// <summary>
        /// Returns null without locking the workspace when the tree is empty, the progress is
        /// already canceled, or no node's loaded and checked flags differ. Otherwise it returns the
        /// report, which is partial if the run is canceled midway and still returned if some items
        /// failed.
        /// </summary>
        public ConfigurationUpdatedItems Run(ConfigurationTreeNode tree)
        {
            if (tree == null ||
                !tree.HasChildren)
            {
                mProgress.SetTotals(0, 0, 0);
                return null;
            }

            if (mProgress.IsCanceled)
                return null;

            SetUpdateProgressTotals(mProgress, tree);

            if (mProgress.OperationsToApply == 0)
                return null;

            ConfigurationUpdatedItems result = new ConfigurationUpdatedItems();

            // The lock is taken outside the try, so if locking throws, the finally that saves the
            // tree and unlocks does not run.
            InitializeUpdateOperation();

            try
            {
                WalkReconfigurationTree(mWkInfo.ClientPath, tree, result);

                // Runs only after the whole walk, so any work the downloader still holds from
                // Load's DownloadFile calls is finished before the finally saves the workspace
                // tree.
                mDiskUpdater.Downloader.DownloadPending();

                return result;
            }
            finally
            {
                EndUpdateOperation();
            }
        }

        /// <summary>
        /// The root node is handled on its own. An unload of the root is only counted as applied,
        /// because Unload never removes the workspace root, and a load of the root is given
        /// FsNode.Missing. Children are then processed one directory at a time from a queue. Only
        /// nodes with children are queued, and parentByNode records each queued node's parent so
        /// that directory paths can be built only when needed.
        /// </summary>
        void WalkReconfigurationTree(
            string wkPath,
            ConfigurationTreeNode tree,
            ConfigurationUpdatedItems updateReport)
        {
            if (mProgress.IsCanceled)
                return;

            if (IsUnloadOperation(tree))
            {
                mProgress.AddAppliedOperation();
            }

            if (IsLoadOperation(tree))
            {
                Load(wkPath, tree, FsNode.Missing); //Partially Update does not need fs hierarchy
                updateReport.LoadedItems.Add(wkPath);
            }

            if (!tree.HasChildren)
                return;

            // Reference comparison ties each entry to one node instance, whatever equality the
            // node type defines.
            ReferenceEqualityComparer<ConfigurationTreeNode> comparer =
                new ReferenceEqualityComparer<ConfigurationTreeNode>();

            Dictionary<ConfigurationTreeNode, ConfigurationTreeNode> parentByNode =
                new Dictionary<ConfigurationTreeNode, ConfigurationTreeNode>(comparer);

            Dictionary<ConfigurationTreeNode, string> pathByDirNode =
                new Dictionary<ConfigurationTreeNode, string>(comparer);

            pathByDirNode.Add(tree, wkPath);

            Queue<ConfigurationTreeNode> dirs =
                new Queue<ConfigurationTreeNode>();

            dirs.Enqueue(tree);

            while (dirs.Count > 0)
            {
                if (mProgress.IsCanceled)
                    return;

                ConfigurationTreeNode dir = dirs.Dequeue();

                string dirAbsPath = null;
                ChildrenFsNodes dirChildrenFsNodes = null;

                foreach (ConfigurationTreeNode child in dir.Children)
                {
                    // A child with neither operation is not touched on disk, but it is queued when
                    // it has children, because a load or unload may sit deeper below it.
                    if (!IsUnloadOperation(child) && !IsLoadOperation(child))
                    {
                        if (!child.HasChildren)
                            continue;

                        parentByNode.Add(child, dir);
                        dirs.Enqueue(child);
                        continue;
                    }

                    // The directory path and its disk listing are built only when the first child
                    // needing work is found. A directory whose children need nothing costs no path
                    // building and no disk read.
                    if (dirAbsPath == null)
                        dirAbsPath = GetDirNodePath(dir, parentByNode, pathByDirNode);

                    string node_wkPath = WorkspacePath.ConcatWorkspacePath(
                        dirAbsPath, child.Name, Path.DirectorySeparatorChar);

                    if (dirChildrenFsNodes == null)
                        dirChildrenFsNodes = new ChildrenFsNodes(dirAbsPath, mFSReader);

                    //As the fs structure is required, we need to read all the directory child
                    //files in this case the complete hierarchy is required
                    //this means that the name is case sensitive
                    FsNode fsNode = dirChildrenFsNodes.GetFsNode(child.Name);

                    // An unloaded child is not queued, because DiskUpdater.UnloadFromDisk handles
                    // its whole subtree. Only this node's path goes into the report.
                    if (IsUnloadOperation(child))
                    {
                        Unload(node_wkPath, child, fsNode);
                        updateReport.UnloadedItems.Add(node_wkPath);
                        continue;
                    }

                    if (IsLoadOperation(child))
                    {
                        Load(node_wkPath, child, fsNode);
                        updateReport.LoadedItems.Add(node_wkPath);
                    }

                    if (!child.HasChildren)
                        continue;

                    parentByNode.Add(child, dir);
                    dirs.Enqueue(child);
                }

                if (dirChildrenFsNodes == null)
                    continue;

                // Releases the listing once this directory's children are done, so listings do not
                // pile up across the walk.
                dirChildrenFsNodes.Clear();
            }
        }

        /// <summary>
        /// Returns a directory node's stored path, or builds it by climbing parentByNode to the
        /// nearest ancestor with a known path and then filling in paths downward. Example: root R
        /// maps to /wk, and A and B were queued without needing work. When B gets a child to load,
        /// the climb pushes B and A and stops at R. It then stores /wk/A and /wk/A/B and returns
        /// the latter. It returns null if a parent or the parent's path is missing.
        /// </summary>
        string GetDirNodePath(
            ConfigurationTreeNode node,
            Dictionary<ConfigurationTreeNode, ConfigurationTreeNode> parentByNode,
            Dictionary<ConfigurationTreeNode, string> pathByDirNode)
        {
            string nodePath;

            //the path is build while the walk gets to this node
            if (pathByDirNode.TryGetValue(node, out nodePath))
                return nodePath;

            //if not exists it means we are populating some branch in the middle

            //populate all the folders between this one and the root
            Stack<ConfigurationTreeNode> nodesToPopulate =
                new Stack<ConfigurationTreeNode>();

            nodesToPopulate.Push(node);

            ConfigurationTreeNode current = node;

            // TryGetValue sets current to null when there is no parent, and the && stops before
            // ContainsKey is asked about it.
            while (parentByNode.TryGetValue(current, out current) &&
                !pathByDirNode.ContainsKey(current))
            {
                nodesToPopulate.Push(current);
            }

            while (nodesToPopulate.Count > 0)
            {
                current = nodesToPopulate.Pop();

                ConfigurationTreeNode parent;
                if (!parentByNode.TryGetValue(current, out parent))
                    return null;

                string parentPath;
                if (!pathByDirNode.TryGetValue(parent, out parentPath))
                    return null;

                nodePath = Path.Combine(parentPath, current.Name);
                pathByDirNode[current] = nodePath;
            }

            return nodePath;
        }

        void InitializeUpdateOperation()
        {
            TransactionManager.Get().LockWorkspace(mWkInfo, LockingOperationType.Update);
        }

        /// <summary>
        /// Marks the workspace as a GameUI workspace and saves its tree before releasing the lock,
        /// so tree changes from the walk are written even when the walk throws or is canceled.
        /// </summary>
        void EndUpdateOperation()
        {
            mWkTreeHandler.SetAsGameUIWorkspace(mWkInfo);
            mWkTreeHandler.SaveTree(mWkInfo);
            TransactionManager.Get().UnlockWorkspace(mWkInfo);
        }

        /// <summary>
        /// Any exception from the disk or tree update is recorded against the path and swallowed,
        /// so one failing item does not stop the walk.
        /// </summary>
        void Unload(string path, ConfigurationTreeNode node, FsNode fsNode)
        {
            if (path == mWkInfo.ClientPath)
                return; // workspace root

            try
            {
                mDiskUpdater.UnloadFromDisk(path, node, fsNode, mWkInfo.IsDynamic);
                UnloadWorkspaceRevision(path, node);
            }
            catch(Exception ex)
            {
                mProgress.AddErrorMessage(path, ex);
            }
        }

        /// <summary>
        /// A directory is created, recorded in the workspace tree and counted at once. A file whose
        /// on-disk copy already matches the revision is kept and recorded, and its size is reported
        /// as not needing download. Any other file is handed to the downloader. Exceptions are
        /// recorded per path, as in Unload.
        /// </summary>
        void Load(string path, ConfigurationTreeNode node, FsNode fsNode)
        {
            try
            {
                if (node.IsDirectory)
                {
                    mDiskUpdater.LoadDirectoryOnDisk(path, fsNode, node.ItemFsProtection);
                    LoadWorkspaceRevision(path, node);
                    mProgress.AddAppliedOperation();
                    return;
                }

                if (mDiskUpdater.TryPreserveFile(path, node, fsNode, mWkInfo.IsDynamic))
                {
                    LoadWorkspaceRevision(path, node);
                    mProgress.SetFileUneededToDownload(node.RevInfo.Size);
                    return;
                }

                mDiskUpdater.DownloadFileOnDisk(node.RepSpec, node.RevInfo,
                    path, fsNode, node.ItemFsProtection);
            }
            catch (Exception ex)
            {
                mProgress.AddErrorMessage(path, ex);
            }
        }

        void UnloadWorkspaceRevision(string path, ConfigurationTreeNode node)
        {
            mWkTreeHandler.DeleteWorkspaceRevisions(mWkInfo, new string[]{path});
        }

        void LoadWorkspaceRevision(string path, ConfigurationTreeNode node)
        {
            mWkTreeHandler.UpdateNode(mWkInfo,
                WorkspaceNodeBuilder.CreateNode(
                    node.RepSpec,
                    node.RevInfo,
                    node.LocalInfo,
                    path,
                    node.ItemFsProtection,
                    node.Xlink));
        }

        /// <summary>
        /// A node needs loading when it is checked but not loaded, and unloading when it is loaded
        /// but not checked. Nodes whose two flags agree need nothing.
        /// </summary>
        bool IsLoadOperation(ConfigurationTreeNode node)
        {
            return !node.IsLoaded && node.IsChecked;
        }

        bool IsUnloadOperation(ConfigurationTreeNode node)
        {
            return node.IsLoaded && !node.IsChecked;
        }

        /// <summary>
        /// Counts over the whole tree, root included, using a stack: one operation for each load or
        /// unload node, plus one file and the revision size in bytes for each file load. Example: a
        /// checked, unloaded directory holding two checked, unloaded files of 10 and 20 bytes gives
        /// 3 operations, 2 files and 30 bytes.
        /// </summary>
        void SetUpdateProgressTotals(
            UpdateProgress progress,
            ConfigurationTreeNode reconfigurationTree)
        {
            long bytesToDownload = 0;
            int filesToDownload = 0;
            int operationsToApply = 0;

            Stack<ConfigurationTreeNode> nodes =
                new Stack<ConfigurationTreeNode>();
            nodes.Push(reconfigurationTree);

            while (nodes.Count > 0)
            {
                ConfigurationTreeNode node = nodes.Pop();

                if (IsUnloadOperation(node))
                    operationsToApply++;

                if (IsLoadOperation(node))
                {
                    operationsToApply++;

                    if (!node.IsDirectory)
                    {
                        filesToDownload++;
                        bytesToDownload += node.RevInfo.Size;
                    }
                }

                if (!node.HasChildren)
                    continue;

                foreach (ConfigurationTreeNode child in node.Children)
                    nodes.Push(child);
            }

            progress.SetTotals(bytesToDownload, filesToDownload, operationsToApply);
        }

        WorkspaceInfo mWkInfo;
        DiskUpdater mDiskUpdater;
        UpdateProgress mProgress;
        FsReader mFSReader = new FsReader();
        IWorkspaceTreeHandler mWkTreeHandler = CmConnection.Get().GetWorkspaceTreeHandler();
    }
}
