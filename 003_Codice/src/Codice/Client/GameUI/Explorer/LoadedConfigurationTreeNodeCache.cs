/*
 * Indexes a configuration tree so nodes can be found by mount and item id, and so their parents
 * can be looked up. Build walks the tree once and fills two maps: a per-mount map from item id to
 * loaded node, and a map from each child to its parent. The path helpers then climb the parent map
 * to build workspace-relative and mount-relative paths. AddToCache and RemoveFromCache adjust only
 * the item id map, so a node added later has no parent entry and gets the same paths as the root.
 */
using System.Collections.Generic;
using System.IO;

using Codice.Client.Common.GameUI;
using Codice.CM.Common.Mount;

namespace Codice.Client.GameUI.Explorer
{
    class LoadedConfigurationTreeNodeCache
    {
        internal static LoadedConfigurationTreeNodeCache Build(
            ConfigurationTreeNode tree
        )
        {
            LoadedConfigurationTreeNodeCache loadedCache = new LoadedConfigurationTreeNodeCache();
            loadedCache.WalkTreeToCacheNodes(tree);
            return loadedCache;
        }

        /// <summary>
        /// True when a loaded node with the same mount and item id was cached; that node may be a
        /// different instance from the argument.
        /// </summary>
        internal bool IsAlreadyLoaded(ConfigurationTreeNode node)
        {
            return GetAlreadyLoadedNode(node) != null;
        }

        internal bool IsAlreadyLoaded(ConfigurationTreeNode node, out string path)
        {
            ConfigurationTreeNode loadedNode = GetAlreadyLoadedNode(node);

            if (loadedNode == null)
            {
                path = null;
                return false;
            }

            // The path is built from the cached node, not the argument, so it reflects where the
            // loaded item sits in the indexed tree.
            path = GetRelativeWkPathForConfigurationNode(loadedNode);
            return true;
        }

        /// <summary>
        /// Joins the names from the root's child down to node with the platform separator and
        /// leaves out the root's own name. The root, and any node without a recorded parent, give
        /// an empty string. For R &gt; a &gt; b, node b gives "a", the separator, then "b".
        /// </summary>
        internal string GetRelativeWkPathForConfigurationNode(ConfigurationTreeNode node)
        {
            ConfigurationTreeNode parent = GetParent(node);

            if (parent == null)
                return string.Empty;

            string result = node.Name;

            while (parent != null)
            {
                node = parent;
                parent = GetParent(node);

                // Stops before the root's name would be prepended.
                if (parent == null)
                    break;

                result = node.Name + Path.DirectorySeparatorChar + result;
            }

            return result;
        }

        /// <summary>
        /// Builds a "/"-separated path from the nearest xlinked ancestor, or the tree root, down to
        /// node, without that ancestor's name. For R &gt; x (xlink) &gt; d &gt; f, node f gives
        /// "/d/f" and x itself gives "/".
        /// </summary>
        internal string GetMountRelativeCmPath(ConfigurationTreeNode node)
        {
            if (node.Xlink != null)
                return "/";

            ConfigurationTreeNode parent = GetParent(node);

            if (parent == null)
                return "/";

            string result = "/" + node.Name;

            while (parent != null)
            {
                node = parent;
                parent = GetParent(node);

                if (parent == null || node.Xlink != null)
                    break;

                result = "/" + node.Name + result;
            }

            return result;
        }

        /// <summary>
        /// Returns null for the root and for any node that Build did not walk.
        /// </summary>
        internal ConfigurationTreeNode GetParent(ConfigurationTreeNode node)
        {
            if (!mParentsCache.TryGetValue(node, out ConfigurationTreeNode parent))
                return null;

            return parent;
        }

        internal ConfigurationTreeNode GetConfigurationNode(
            MountPointId mountId,
            long itemId
        )
        {
            Dictionary<long, ConfigurationTreeNode> mountCache = GetLoadedMountCache(mountId, false);

            if (mountCache == null)
                return null;

            if (!mountCache.TryGetValue(itemId, out ConfigurationTreeNode result))
                return null;

            return result;
        }

        /// <summary>
        /// Dictionary.Add throws if the mount already holds that item id.
        /// </summary>
        internal void AddToCache(ConfigurationTreeNode node)
        {
            if (node == null || node.RevInfo == null)
                return;

            Dictionary<long, ConfigurationTreeNode> cache = GetLoadedMountCache(node.Mount.Id, true);
            cache.Add(node.RevInfo.ItemId, node);
        }

        /// <summary>
        /// Drops only the item id entry; the parent map is left as it is.
        /// </summary>
        internal void RemoveFromCache(ConfigurationTreeNode node)
        {
            if (node == null || node.RevInfo == null)
                return;

            Dictionary<long, ConfigurationTreeNode> cache = GetLoadedMountCache(node.Mount.Id, false);
            cache.Remove(node.RevInfo.ItemId);
        }

        /// <summary>
        /// Registers a node only when it has RevInfo and is loaded, but still recurses into the
        /// children of unloaded nodes, so loaded items below them are found. A repeated item id
        /// overwrites the earlier entry, while a child seen twice makes Add on the parent map
        /// throw.
        /// </summary>
        void WalkTreeToCacheNodes(ConfigurationTreeNode node)
        {
            if (node == null)
                return;

            // Creates the mount's map even when this node ends up not cached.
            Dictionary<long, ConfigurationTreeNode> cache = GetLoadedMountCache(node.Mount.Id, true);

            if (node.RevInfo != null && node.IsLoaded)
                cache[node.RevInfo.ItemId] = node;

            if (!node.HasChildren)
                return;

            foreach (ConfigurationTreeNode childNode in node.Children)
            {
                mParentsCache.Add(childNode, node);

                WalkTreeToCacheNodes(childNode);
            }
        }

        /// <summary>
        /// Returns the existing map for mountId. When there is none, it returns null, or it creates
        /// and registers an empty map if bCreateIfNotExist is true.
        /// </summary>
        Dictionary<long, ConfigurationTreeNode> GetLoadedMountCache(
            MountPointId mountId,
            bool bCreateIfNotExist)
        {
            if (mConfigurationNodesCache.TryGetValue(mountId, out Dictionary<long, ConfigurationTreeNode> nodesByItemId))
                return nodesByItemId;

            if (!bCreateIfNotExist)
                return null;

            nodesByItemId = new();
            mConfigurationNodesCache.Add(mountId, nodesByItemId);
            return nodesByItemId;
        }

        ConfigurationTreeNode GetAlreadyLoadedNode(ConfigurationTreeNode node)
        {
            if (node == null || node.RevInfo == null)
                return null;

            Dictionary<long, ConfigurationTreeNode> mountCache = GetLoadedMountCache(node.Mount.Id, false);

            if (mountCache == null)
                return null;

            if (!mountCache.TryGetValue(node.RevInfo.ItemId, out ConfigurationTreeNode result))
            {
                return null;
            }

            return result;
        }

        /// <summary>
        /// Mount id, then item id, to the loaded node for that item.
        /// </summary>
        Dictionary<MountPointId, Dictionary<long, ConfigurationTreeNode>> mConfigurationNodesCache = new Dictionary<MountPointId, Dictionary<long, ConfigurationTreeNode>>();
        /// <summary>
        /// Child node to its parent; only Build fills this map.
        /// </summary>
        Dictionary<ConfigurationTreeNode, ConfigurationTreeNode> mParentsCache = new Dictionary<ConfigurationTreeNode, ConfigurationTreeNode>();
    }
}
