/*
 * Merges a head configuration tree into a local one, changing the local tree in place and
 * returning it. CombineTrees first marks every node of the head tree and the local root as loaded
 * on server. It then matches each head child to a local child by ItemId and clean-path name. Head
 * children without a match are attached under the local parent as they are. Matched local children
 * are marked loaded, replaced by an unresolved-xlink node when the head child is an unresolved
 * xlink, and merged recursively with their head counterparts.
 */
using System.Collections.Generic;

using Codice.Client.Commands.Xlinks;
using Codice.Client.Common;
using Codice.Client.Common.GameUI;
using Codice.CM.Common;

namespace Codice.Client.GameUI.Explorer
{
    public static class ConfigurationTreesMerger
    {
        /// <summary>
        /// Both trees must be non-null, since both are dereferenced before any check. Each
        /// recursive call marks the head subtree again before merging it.
        /// </summary>
        public static ConfigurationTreeNode CombineTrees(
            ConfigurationTreeNode localTree,
            ConfigurationTreeNode headTree)
        {
            SetHeadTreeAsLoadedOnServer(headTree);
            localTree.SetAsLoadedOnServer();

            // A head root with no children leaves the local tree unchanged apart from the
            // loaded-on-server marks.
            if (!headTree.HasChildren)
                return localTree;

            // The cache is null when the local node has no children, and then every head child is
            // appended directly. It is built before the loop, so head children appended during the
            // loop are never matched against later head children. Two local children with the same
            // ItemId make Dictionary.Add throw.
            Dictionary<object, ConfigurationTreeNode> localChildrenCache =
                BuildChildrenCache(localTree);

            foreach (ConfigurationTreeNode headChild in headTree.Children)
            {
                if (localChildrenCache == null)
                {
                    localTree.AddChild(headChild);
                    continue;
                }

                if (!localChildrenCache.TryGetValue(headChild.ItemId, out var localChild))
                {
                    localTree.AddChild(headChild);
                    continue;
                }

                // Same ItemId but a different name means the head child is added beside the local
                // one rather than merged, so both end up under the local parent.
                if (!IsSameName(localChild.Name, headChild.Name))
                {
                    localTree.AddChild(headChild);
                    continue;
                }

                localChild.SetAsLoadedOnServer();

                if (headChild.IsUnresolvedXlink)
                    SetUnresolvedXlinkChild(headChild.Xlink, localChild, localTree);

                if (!headChild.HasChildren)
                    continue;

                CombineTrees(localChild, headChild);
            }

            return localTree;
        }

        /// <summary>
        /// Takes localChild out of localTree.Children and appends a new node with the same name,
        /// revision, mount, local info and protection but the head's xlink, passing true as the
        /// final constructor argument. Because the new node goes to the end of the list, sibling
        /// order changes. The old node's children are then re-attached to the new node through
        /// AddChild.
        /// </summary>
        static void SetUnresolvedXlinkChild(
            ClientXlink unresolvedHeadXlink,
            ConfigurationTreeNode localChild,
            ConfigurationTreeNode localTree)
        {
            localTree.Children.Remove(localChild);
            ConfigurationTreeNode unresolvedXlinkChild = new ConfigurationTreeNode(
                localChild.Name,
                localChild.RevInfo,
                localChild.Mount,
                localChild.LocalInfo,
                unresolvedHeadXlink,
                localChild.ItemFsProtection,
                true);
            localTree.Children.Add(unresolvedXlinkChild);
            if (!localChild.HasChildren)
                return;
            foreach (ConfigurationTreeNode child in localChild.Children)
                unresolvedXlinkChild.AddChild(child);
        }

        /// <summary>
        /// Keys are ItemId values boxed as object, so lookups rely on their Equals and GetHashCode.
        /// </summary>
        static Dictionary<object, ConfigurationTreeNode> BuildChildrenCache(
            ConfigurationTreeNode tree)
        {
            if (!tree.HasChildren)
                return null;

            Dictionary<object, ConfigurationTreeNode> result =
                new Dictionary<object, ConfigurationTreeNode>();

            foreach (ConfigurationTreeNode child in tree.Children)
                result.Add(child.ItemId, child);

            return result;
        }

        /// <summary>
        /// Breadth-first walk that marks every node of the head tree, including the root.
        /// </summary>
        static void SetHeadTreeAsLoadedOnServer(ConfigurationTreeNode tree)
        {
            Queue<ConfigurationTreeNode> queue = new Queue<ConfigurationTreeNode>();
            queue.Enqueue(tree);

            while (queue.Count > 0)
            {
                ConfigurationTreeNode node = queue.Dequeue();
                node.SetAsLoadedOnServer();

                if (!node.HasChildren)
                    continue;

                foreach (ConfigurationTreeNode child in node.Children)
                    queue.Enqueue(child);
            }
        }

        static bool IsSameName(string localName, string headName)
        {
            return PathHelper.IsSameCleanPath(localName, headName);
        }
    }
}
