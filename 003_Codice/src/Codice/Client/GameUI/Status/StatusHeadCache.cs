/*
 * Serves head-tree facts to the status walk: an item's head revision, its path within its mount
 * and whether its mount lies under an unresolved xlink. Head mounts are expanded lazily: the
 * constructor only registers the head root, and InitializeMountCache fills the caches for a mount
 * the first time it is asked. Each nested xlink met during that fill is deferred as a further
 * pending mount. Callers must initialize a mount before querying nodes in it, and a parent mount
 * before its xlinked children, for unresolved state to be passed down.
 */
using System.Collections.Generic;

using Codice.Client.Commands.Xlinks;
using Codice.Client.Common.GameUI;
using Codice.CM.Common;
using Codice.CM.Common.Mount;
using MountID = Codice.CM.Common.Mount.MountPointId;
using RevInfo = Codice.CM.Common.RevisionInfo;

namespace Codice.Client.GameUI.Status
{
    internal class StatusHeadCache
    {
        /// <summary>
        /// The parent and revision caches use the mount-item comparer because lookups are made with
        /// local-tree nodes against keys taken from the head tree.
        /// </summary>
        internal StatusHeadCache(ConfigurationTreeNode headTree)
        {
            mPendingMountToExpand.Add(headTree.Mount.Id, headTree);

            ConfigurationTreeNodeMountItemEqualityComparer nodeComparer =
                new ConfigurationTreeNodeMountItemEqualityComparer();

            mHeadParentsCache =
                new Dictionary<ConfigurationTreeNode, ConfigurationTreeNode>(nodeComparer);

            mHeadRevsCache = new Dictionary<ConfigurationTreeNode, RevInfo>(nodeComparer);
        }

        /// <summary>
        /// A pending mount is expanded once and then removed. A mount that is neither pending nor
        /// the workspace root inherits its parent mount's unresolved xlink if there is one, so
        /// every mount nested below an unresolved xlink reports that same xlink.
        /// </summary>
        internal void InitializeMountCache(MountID mountId)
        {
            ConfigurationTreeNode mountRoot;
            if (mPendingMountToExpand.TryGetValue(mountId, out mountRoot))
            {
                FillMountCache(mountRoot);
                mPendingMountToExpand.Remove(mountId);
                return;
            }

            if (mountId.IsWorkspaceRoot)
                return;

            ClientXlink clientXlink;

            if (!mUnresolvedMounts.TryGetValue(
                    mountId.Parent,
                    out clientXlink))
                return;

            mUnresolvedMounts[mountId] = clientXlink;
        }

        internal RevInfo GetHeadRevision(ConfigurationTreeNode localNode)
        {
            RevisionInfo headRev;
            if (mHeadRevsCache.TryGetValue(localNode, out headRev))
                return headRev;

            return null;
        }

        /// <summary>
        /// Climbs head parents and prefixes names until it reaches an xlink or the tree root, and
        /// neither of those names is included. Example: root, src, a.txt gives /src/a.txt; a node
        /// directly under an xlink gives /name. Returns null for a node with no cached parent, such
        /// as the root.
        /// </summary>
        internal string GetMountRelativeCmPath(ConfigurationTreeNode localNode)
        {
            string path = localNode.Name;
            ConfigurationTreeNode parent = GetParent(localNode);

            while (parent != null)
            {
                if (parent.IsXlink)
                    return "/" + path;

                ConfigurationTreeNode nextParent = GetParent(parent);
                if (nextParent == null)
                    return "/" + path;

                path = parent.Name + "/" + path;
                parent = nextParent;
            }

            return null;
        }

        internal bool IsUnderUnresolvedXlink(ConfigurationTreeNode node)
        {
            return mUnresolvedMounts.ContainsKey(node.Mount.Id);
        }

        internal ClientXlink GetUnresolvedXlink(ConfigurationTreeNode node)
        {
            ClientXlink unresolvedXlink;
            if (mUnresolvedMounts.TryGetValue(node.Mount.Id, out unresolvedXlink))
                return unresolvedXlink;

            return null;
        }

        ConfigurationTreeNode GetParent(ConfigurationTreeNode node)
        {
            ConfigurationTreeNode parent;
            if (mHeadParentsCache.TryGetValue(node, out parent))
                return parent;

            return null;
        }

        /// <summary>
        /// Breadth-first over one mount, recording each head revision and each child's parent. A
        /// nested xlink has its own revision and parent recorded, but its children are left for a
        /// later InitializeMountCache call with its mount id.
        /// </summary>
        void FillMountCache(ConfigurationTreeNode mountRoot)
        {
            if (mountRoot.IsUnresolvedXlink)
                mUnresolvedMounts.Add(mountRoot.Mount.Id, mountRoot.Xlink);

            Queue<ConfigurationTreeNode> pendingNodes =
                new Queue<ConfigurationTreeNode>();

            pendingNodes.Enqueue(mountRoot);

            while (pendingNodes.Count > 0)
            {
                ConfigurationTreeNode head = pendingNodes.Dequeue();

                if (head.RevInfo != null)
                {
                    mHeadRevsCache[head] = head.RevInfo;
                }

                if (head.IsXlink && head != mountRoot)
                {
                    mPendingMountToExpand.Add(head.Mount.Id, head);
                    continue;
                }

                if (!head.HasChildren)
                    continue;

                foreach (ConfigurationTreeNode node in head.Children)
                {
                    mHeadParentsCache[node] = head;
                    pendingNodes.Enqueue(node);
                }
            }
        }

        Dictionary<ConfigurationTreeNode, ConfigurationTreeNode> mHeadParentsCache;
        Dictionary<ConfigurationTreeNode, RevInfo> mHeadRevsCache;
        /// <summary>
        /// Xlink mounts found but not yet expanded, keyed by mount id; an entry is removed once its
        /// mount is expanded.
        /// </summary>
        Dictionary<MountID, ConfigurationTreeNode> mPendingMountToExpand =
            new Dictionary<MountID, ConfigurationTreeNode>();
        /// <summary>
        /// Mounts at or below an unresolved xlink, each mapped to that xlink.
        /// </summary>
        Dictionary<MountID, ClientXlink> mUnresolvedMounts =
            new Dictionary<MountID, ClientXlink>();
    }
}
