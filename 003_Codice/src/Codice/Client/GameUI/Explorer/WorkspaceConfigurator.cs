using Codice.Client.Common;
using System;
using System.Collections.Generic;
using System.IO;

using Codice.Client.Commands.Tree;
using Codice.Client.Common.GameUI;
using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Partial;
using Codice.CM.Common.Tree.Partial;
using Codice.CM.Common.Merge;
using Codice.Utils;

namespace Codice.Client.GameUI.Explorer
{
    /// <summary>
    /// Applies check and uncheck requests to a configuration tree. Every check is validated against
    /// pending local changes, items already loaded elsewhere and name clashes among checked
    /// siblings, and the cache of loaded nodes is kept in step with each node's checked state.
    /// </summary>
    public class WorkspaceConfigurator
    {
        #region Configuration tree

        public WorkspaceConfigurator(
            ConfigurationTreeNode configurationTree,
            TreeChangedNode changedTree
            )
        {
            mConfigurationTree = configurationTree;

            mChangedCache = ChangedCache<TreeChangedNode>.Build(
                MountPointId.WORKSPACE_ROOT,
                changedTree,
                Path.DirectorySeparatorChar);

            mConfigurationCache = LoadedConfigurationTreeNodeCache.Build(
                configurationTree);
        }

        public void Toggle(ConfigurationTreeNode node)
        {
            if (node.IsChecked)
                Uncheck(node);
            else
                Check(node);
        }

        /// <summary>
        /// All validation runs before any state changes. A CmConfigurationClientException thrown by
        /// any step leaves the tree and cache untouched, because nodes are only toggled at the end.
        /// </summary>
        public void Check(ConfigurationTreeNode node)
        {
            CmAssert.AssertTrue(!node.IsChecked,
                "An already checked node cannot be checked again. The interface should handle it");

            List<ConfigurationTreeNode> involvedNodes = new List<ConfigurationTreeNode>();

            ConfigurationTreeNode parent = mConfigurationCache.GetParent(node);

            // Unchecked ancestors are collected first so the whole path up to the nearest checked
            // ancestor gets checked together with the node.
            WalkParentsToCheck(parent, involvedNodes);
            CheckIsPathAlreadyUsed(node);

            // This is built after the parent walk and path check, so a request that is rejected
            // early never pays for it.
            LoadedNodesInWorkspace loadedInWkNodes = LoadedNodesInWorkspace.BuildCache(node);

            WalkToCheck(node, loadedInWkNodes, involvedNodes);

            // The involved nodes are toggled in the order they were gathered, ancestors before the
            // node and its descendants.
            UpdateCheckedStatus(involvedNodes);
        }

        public void Uncheck(ConfigurationTreeNode node)
        {
            CmAssert.AssertTrue(node.IsChecked,
                "An unchecked node cannot be unchecked. The interface should handle it");

            List<ConfigurationTreeNode> involvedNodes = new List<ConfigurationTreeNode>();
            // Any checked descendant with local changes makes the whole uncheck fail before
            // anything is toggled.
            WalkToUncheck(node, involvedNodes);

            UpdateCheckedStatus(involvedNodes);
        }
        #endregion

        #region Default configuration
        //CheckDefaultLoadedContent: check the nodes of the configuration tree
        //that exist in the partial fully checked directories

        public List<ConfigurationTreeNode> CheckDefaultLoadedContent(
            bool bIsFullUpdate,
            List<FullyCheckedDirectory> fullyCheckedDirs)
        {
            //First get the roots of the partial merge tree
            //1- If full update, the root of the repository configuration
            //2- The fully checked dirs that are partially checked,
            //   or the fully checked dirs that are fully checked and its parent is partially checked

            List<NodeWithIsParentLoaded> outerFullyCheckedDirNodesToProcess =
                GetOuterFullyCheckedDirectoriesNodesToProcess(
                    mConfigurationTree, bIsFullUpdate,
                    fullyCheckedDirs);

            // When there is no full update and no directory matches, the result is an empty list
            // and no node is touched.
            if (outerFullyCheckedDirNodesToProcess.Count == 0)
                return new List<ConfigurationTreeNode>(0);

            List<ConfigurationTreeNode> checkedNodes = new List<ConfigurationTreeNode>();

            TryCheckNotLoadedContent(outerFullyCheckedDirNodesToProcess, checkedNodes);

            return checkedNodes;
        }

        /// <summary>
        /// The nodes are assumed to be toggled already, so only the cache follows their current
        /// checked state.
        /// </summary>
        public void UpdateChecks(List<ConfigurationTreeNode> updatedNodeChecks)
        {
            //Update the cache only
            //If we refresh the browse tree model, it takes long: 2' vs 20s only updating cache
            foreach (ConfigurationTreeNode updatedNodeCheck in updatedNodeChecks)
                UpdateCacheFromCheckedStatus(updatedNodeCheck);
        }

        /// <summary>
        /// Roots come first, then their descendants level by level, so a parent is always checked
        /// before its children. A child that cannot be checked is skipped together with its whole
        /// subtree.
        /// </summary>
        private void TryCheckNotLoadedContent(
            List<NodeWithIsParentLoaded> fullyCheckedDirNodesToProcess,
            List<ConfigurationTreeNode> checkedNodes)
        {
            //This is IMPORTANT, the nodes have TO BE checked in the same order that comes
            //in fullyCheckedDirs list to save the parent-child relationship.

            //Searching BreadthFirst
            Queue<NodeWithIsParentLoaded> queue = new Queue<NodeWithIsParentLoaded>();

            foreach (NodeWithIsParentLoaded nodeToProcess in fullyCheckedDirNodesToProcess)
            {
                // A root that is already checked still has its children processed. A root that
                // fails to check does not.
                if (!nodeToProcess.Node.IsChecked)
                {
                    //If it is not checked don't process the children.

                    if (!TryCheckNode(nodeToProcess.Node, nodeToProcess.IsParentLoaded))
                    {
                        continue;
                    }

                    checkedNodes.Add(nodeToProcess.Node);
                }

                if (!nodeToProcess.Node.HasChildren)
                    continue;

                foreach (ConfigurationTreeNode childNode in nodeToProcess.Node.Children)
                {
                    if (!childNode.IsChecked)
                    {
                        if (!TryCheckNode(childNode, nodeToProcess.Node.IsLoaded))
                        {
                            continue;
                        }

                        checkedNodes.Add(childNode);
                    }

                    if (!childNode.HasChildren)
                        continue;

                    // IsParentLoaded records whether the node being expanded was loaded, not
                    // whether the child was.
                    queue.Enqueue(new NodeWithIsParentLoaded(childNode, nodeToProcess.Node.IsLoaded));
                }
            }

            while (queue.Count > 0)
            {
                NodeWithIsParentLoaded nodeToProcess = queue.Dequeue();

                foreach (ConfigurationTreeNode childNode in nodeToProcess.Node.Children)
                {
                    if (!childNode.IsChecked)
                    {
                        if (!TryCheckNode(childNode, nodeToProcess.Node.IsLoaded))
                        {
                            continue;
                        }

                        checkedNodes.Add(childNode);
                    }

                    if (!childNode.HasChildren)
                        continue;

                    queue.Enqueue(new NodeWithIsParentLoaded(childNode, nodeToProcess.Node.IsLoaded));
                }
            }
        }

        /// <summary>
        /// Stops descending at the first fully checked directory on each branch, so nested matches
        /// below it are not returned separately.
        /// </summary>
        private static List<NodeWithIsParentLoaded> GetOuterFullyCheckedDirectoriesNodesToProcess(
            ConfigurationTreeNode tree,
            bool bIsFullUpdate,
            List<FullyCheckedDirectory> fullyCheckedDirs)
        {
            List<NodeWithIsParentLoaded> checkedNodes = new List<NodeWithIsParentLoaded>();
            if (bIsFullUpdate)
            {
                // On a full update the whole tree is processed from the root, and fullyCheckedDirs
                // is ignored.
                checkedNodes.Add(new NodeWithIsParentLoaded(tree, false));
                return checkedNodes;
            }

            if (fullyCheckedDirs.Count == 0)
                return checkedNodes;

            FullyCheckedDirectoriesCache cache = new FullyCheckedDirectoriesCache(fullyCheckedDirs);
            if (cache.IsFullyCheckedDirectory(tree.Mount.Id, tree.RevInfo.ItemId))
            {
                checkedNodes.Add(new NodeWithIsParentLoaded(tree, false));
                return checkedNodes;
            }

            if (!tree.HasChildren)
                return checkedNodes;

            //Searching BreadthFirst: save the first checked item found and do not search more in depth
            //Otherwise search DepthFirst with the drawback of breaking the parent-children checked order
            Queue<ConfigurationTreeNode> queue = new Queue<ConfigurationTreeNode>();
            queue.Enqueue(tree);

            while (queue.Count > 0)
            {
                ConfigurationTreeNode parent = queue.Dequeue();
                foreach (ConfigurationTreeNode childNode in parent.Children)
                {
                    // Files are never returned as roots and are never descended into.
                    if (!childNode.IsDirectory)
                        continue;

                    if (childNode.RevInfo != null && cache.IsFullyCheckedDirectory(
                        childNode.Mount.Id, childNode.RevInfo.ItemId))
                    {
                        checkedNodes.Add(new NodeWithIsParentLoaded(childNode, parent.IsLoaded));
                        continue;
                    }

                    if (!childNode.HasChildren)
                        continue;

                    queue.Enqueue(childNode);
                }
            }
            return checkedNodes;
        }

        /// <summary>
        /// Returns false without touching the node when it is already loaded, is already loaded
        /// elsewhere in the cache, has local changes or clashes by name. It never throws, unlike
        /// the Check path.
        /// </summary>
        private bool TryCheckNode(ConfigurationTreeNode node, bool bIsParentLoaded)
        {
            if (node.IsLoaded)
                return false;

            if (mConfigurationCache.IsAlreadyLoaded(node))
                return false;

            if (mChangedCache.IsChanged(node.Mount.Id, node.RevInfo.ItemId))
                return false;

            //If the parent is not loaded, it doesn't make sense to check if this node
            //has a path already used. However, if the parent is checked and this node has the same name
            //as one of the checked siblings, the parent won't be fully checked.
            //Avoid that if so
            if (bIsParentLoaded &&
                IsPathAlreadyUsed(node))
                return false;

            // The node is toggled and cached right away, so siblings checked later in the same
            // pass see it in IsPathAlreadyUsed and IsAlreadyLoaded.
            node.ToggleCheck();
            mConfigurationCache.AddToCache(node);
            return true;
        }

        private void WalkParentsToCheck(
            ConfigurationTreeNode parent, List<ConfigurationTreeNode> involvedNodes)
        {
            while (parent != null)
            {
                // Ancestors above a checked node are assumed to be valid already, so the walk
                // stops there.
                if (parent.IsChecked)
                    return;

                //check if the parent can be checked
                CheckIsPathAlreadyUsed(parent);
                CheckIsAlreadyChanged(parent);
                CheckIsDirectoryAlreadyLoaded(parent);

                involvedNodes.Add(parent);
                parent = mConfigurationCache.GetParent(parent);
            }
        }

        private void WalkToCheck(
            ConfigurationTreeNode node,
            LoadedNodesInWorkspace loadedInWkNodes,
            List<ConfigurationTreeNode> involvedNodes)
        {
            // An unloaded node that is already present in the workspace is skipped along with its
            // subtree.
            if (!node.IsLoaded &&
                loadedInWkNodes.Contains(node))
                return;

            if (!node.IsChecked)
            {
                CheckIsAlreadyChanged(node);

                if (!node.IsDirectory)
                {
                    //If node is a file that exists in the cache as loaded, it is going to be
                    //unloaded, need to add it to involvedNodes to be updated
                    UnloadFileIfAlreadyLoaded(node, involvedNodes);
                    return;
                }

                // Only directories are rejected when already loaded. Files are moved instead, as
                // above.
                CheckIsDirectoryAlreadyLoaded(node);
                involvedNodes.Add(node);
            }

            if (!node.HasChildren)
                return;

            foreach (ConfigurationTreeNode child in node.Children)
                WalkToCheck(child, loadedInWkNodes, involvedNodes);
        }

        private void UnloadFileIfAlreadyLoaded(
            ConfigurationTreeNode node, List<ConfigurationTreeNode> involvedNodes)
        {
            ConfigurationTreeNode alreadyLoadedNode =
                mConfigurationCache.GetConfigurationNode(
                    node.Mount.Id, node.RevInfo.ItemId);

            if (alreadyLoadedNode != null)
                involvedNodes.Add(alreadyLoadedNode);

            involvedNodes.Add(node);
        }

        private void WalkToUncheck(
            ConfigurationTreeNode node, List<ConfigurationTreeNode> involvedNodes)
        {
            if (node.IsChecked)
            {
                CheckIsAlreadyChanged(node);
                involvedNodes.Add(node);
            }

            if (!node.HasChildren)
                return;

            foreach (ConfigurationTreeNode child in node.Children)
                WalkToUncheck(child, involvedNodes);
        }

        /// <summary>
        /// Throws when the item, or something under it, has local changes. An empty relative path
        /// means the root, which gets its own message.
        /// </summary>
        private void CheckIsAlreadyChanged(ConfigurationTreeNode node)
        {
            string localChangesPath;

            if (!mChangedCache.IsChanged(
                    node.Mount.Id, node.RevInfo.ItemId, out localChangesPath))
                return;

            string relativeWkPath = mConfigurationCache.GetRelativeWkPathForConfigurationNode(node);

            if (string.IsNullOrEmpty(relativeWkPath))
            {
                //Confgurating the root dir: %CmConfigurationClientException.WK_CONFIGURATION_ROOT_ALREADY_CHANGED%
                throw new CmConfigurationClientException("WK_CONFIGURATION_ROOT_ALREADY_CHANGED");
            }
            
            // A missing RevInfo counts as a directory here. However, the IsChanged call above
            // already dereferences RevInfo.
            bool bIsFile = node.RevInfo != null && node.RevInfo.Type != EnumRevisionType.enDirectory;

            if (bIsFile)
            {
                //Cannot load <b>{0}</b> because it has private changes in <b>{1}</b>. You must admin and undo those changes first.
                throw new CmConfigurationClientException(
                    "WK_CONFIGURATION_FILE_ALREADY_CHANGED",
                    relativeWkPath,
                    localChangesPath);
            }

            //Cannot load <b>{0}</b> because it contains <b>{1}</b> which has private changes. You must admin and undo those changes first.
            throw new CmConfigurationClientException(
                "WK_CONFIGURATION_DIR_ALREADY_CHANGED",
                    relativeWkPath,
                    localChangesPath);
        }

        private void CheckIsDirectoryAlreadyLoaded(ConfigurationTreeNode node)
        {
            string loadedPath;

            if (!mConfigurationCache.IsAlreadyLoaded(node, out loadedPath))
                return;

            string relativeWkPath = mConfigurationCache.GetRelativeWkPathForConfigurationNode(node);

            //Cannot load <b>{0}</b> because it contains <b>{1}</b> which is already loaded. A same object cannot be loaded more than once.
            throw new CmConfigurationClientException(
                "WK_CONFIGURATION_ITEM_ALREADY_LOADED",
                relativeWkPath,
                loadedPath);
        }

        void CheckIsPathAlreadyUsed(ConfigurationTreeNode node)
        {
            if (!IsPathAlreadyUsed(node))
                return;

            string relativeWkPath = mConfigurationCache.GetRelativeWkPathForConfigurationNode(node);

            //Cannot check this item <b>{0}</b> because there is a check/load conflict. The parent item is fully checked. Uncheck it first, please.
            throw new CmConfigurationClientException(
                "WK_CONFIGURATION_PATH_ALREADY_IN_USE",
                relativeWkPath);
        }

        /// <summary>
        /// A clash needs a checked parent and a checked sibling with the same name under
        /// PathHelper.IsSameName. The node itself is not excluded, so a node that is already
        /// checked matches itself.
        /// </summary>
        bool IsPathAlreadyUsed(ConfigurationTreeNode node)
        {
            ConfigurationTreeNode parent = mConfigurationCache.GetParent(node);

            if (parent == null)
                return false;

            if (!parent.IsChecked)
                return false;

            CmAssert.AssertTrue(parent.HasChildren,
                "The parent node should have children");

            foreach (ConfigurationTreeNode child in parent.Children)
            {
                if (!child.IsChecked)
                    continue;

                if (!PathHelper.IsSameName(child.Name, node.Name))
                    continue;

                return true;
            }

            return false;
        }

        private void UpdateCheckedStatus(List<ConfigurationTreeNode> involvedNodes)
        {
            foreach (ConfigurationTreeNode involvedNode in involvedNodes)
            {
                involvedNode.ToggleCheck();

                UpdateCacheFromCheckedStatus(involvedNode);
            }
        }

        private void UpdateCacheFromCheckedStatus(ConfigurationTreeNode node)
        {
            if (node.IsChecked)
            {
                mConfigurationCache.AddToCache(node);
                return;
            }

            mConfigurationCache.RemoveFromCache(node);
        }

        readonly LoadedConfigurationTreeNodeCache mConfigurationCache;
        readonly ConfigurationTreeNode mConfigurationTree;

        readonly ChangedCache<TreeChangedNode> mChangedCache;

        /// <summary>
        /// Pairs a node with whether the node it was reached from was loaded. This decides whether
        /// the name-clash check applies in TryCheckNode.
        /// </summary>
        private struct NodeWithIsParentLoaded
        {
            internal NodeWithIsParentLoaded(ConfigurationTreeNode node, bool bIsParentLoaded)
            {
                Node = node;
                IsParentLoaded = bIsParentLoaded;
            }

            internal readonly ConfigurationTreeNode Node;
            internal readonly bool IsParentLoaded;
        }
        #endregion
    }
}
