/*
 * Records which items of a configuration tree are loaded, as a set of item ids per mount, so that
 * Contains can test a node by its mount and item id. BuildCache is the only way to create an
 * instance, and the set does not change once it is built.
 */
using System.Collections.Generic;

using Codice.Client.Common.GameUI;
using Codice.CM.Common.Mount;

namespace Codice.Client.GameUI.Explorer
{
    class LoadedNodesInWorkspace
    {
        internal static LoadedNodesInWorkspace BuildCache(ConfigurationTreeNode node)
        {
            LoadedNodesInWorkspace result = new LoadedNodesInWorkspace();
            result.InitializeCache(node);
            return result;
        }

        internal bool Contains(ConfigurationTreeNode node)
        {
            // Nodes without RevInfo have no item id and are never recorded.
            if (node.RevInfo == null)
                return false;

            Dictionary<long, object> mountCache = GetMountCache(
                node.Mount.Id, mLoadedInWorkspaceNodes, false);

            if (mountCache == null)
                return false;

            return mountCache.ContainsKey(node.RevInfo.ItemId);
        }


        LoadedNodesInWorkspace()
        {
        }

        void InitializeCache(ConfigurationTreeNode node)
        {
            mLoadedInWorkspaceNodes =
                new Dictionary<MountPointId, Dictionary<long, object>>();

            CacheConfigurationTree(node, mLoadedInWorkspaceNodes);
        }

        void CacheConfigurationTree(
            ConfigurationTreeNode node,
            Dictionary<MountPointId, Dictionary<long, object>> loadedNodesCache)
        {
            // A node without RevInfo, or one that is not loaded, stops the walk, so its
            // descendants are never recorded even if they are loaded.
            if (node.RevInfo == null)
                return;

            if (!node.IsLoaded)
                return;

            Dictionary<long, object> mountCache = GetMountCache(
                node.Mount.Id, loadedNodesCache, true);

            // Only the key matters; the value is always null. Add throws if an item id repeats
            // within a mount.
            mountCache.Add(node.RevInfo.ItemId, null);

            if (!node.HasChildren)
                return;

            foreach (ConfigurationTreeNode childNode in node.Children)
                CacheConfigurationTree(childNode, loadedNodesCache);
        }

        /// <summary>
        /// Returns the item id map for mountId, creating and registering one only when
        /// bCreateIfNotExist is true, and null otherwise.
        /// </summary>
        Dictionary<long, object> GetMountCache(
            MountPointId mountId,
            Dictionary<MountPointId, Dictionary<long, object>> dictionary,
            bool bCreateIfNotExist)
        {
            if (dictionary.TryGetValue(mountId, out Dictionary<long, object> nodesByItemId))
                return nodesByItemId;

            if (!bCreateIfNotExist)
                return null;

            nodesByItemId = new Dictionary<long, object>();
            dictionary.Add(mountId, nodesByItemId);
            return nodesByItemId;
        }

        Dictionary<MountPointId, Dictionary<long, object>> mLoadedInWorkspaceNodes;
    }
}
