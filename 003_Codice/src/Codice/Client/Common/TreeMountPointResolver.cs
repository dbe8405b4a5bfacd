/*
 * Resolves a repository path to its workspace mount by walking a tree whose nodes are path
 * segments. The constructor requires a workspace root to come first in the builder's sorted order,
 * makes it the tree root, and inserts every other mount by its loading path. Lookups then descend
 * segment by segment and take the deepest node reached. Every node carries a mount, so a path with
 * no mount of its own falls back to the nearest mount above it.
 */
using System;
using System.Collections.Generic;

using Codice.Client.Commands;
using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Replication;
using Codice.Client.Common.MountPointResolvers;

namespace Codice.Client.Common
{
    public class TreeMountPointResolver : IMountPointResolver
    {
        public TreeMountPointResolver(IList<MountPointWithPath> mountPoints)
            : this(mountPoints, RepositorySpecResolverProvider.Get())
        {
        }

        public TreeMountPointResolver(IList<MountPointWithPath> mountPoints, IRepositorySpecResolver repSpecResolver)
        {
            CmAssert.AssertForNullParams(repSpecResolver);
            mRepSpecResolver = repSpecResolver;

            CmAssert.AssertTrue(
                mountPoints != null && (mountPoints.Count > 0), "Root mount is not present");

            List<LoadedMountPoint> sortedMounts = LoadedMountPointsBuilder.GetSortedLoadedMountPoints(
                mountPoints);

            // Mounts are inserted in the builder's order, and the order matters: AddChildNode
            // replaces any node of the same name, so inserting a mount after one nested below it
            // would drop the deeper node.
            CmAssert.AssertTrue(sortedMounts[0].Mount.IsWorkspaceRoot, "Root mount is not present");

            mResolverTree = new MountPointResolverTree();
            mResolverTree.Name = "/";
            mResolverTree.Mount = sortedMounts[0].Mount;

            for (int i = 1; i < sortedMounts.Count; i++)
                AddPathToResolverTree(sortedMounts[i]);
        }

        /// <summary>
        /// Never returns null: a missing node or mount falls back to the root mount, so unlike
        /// MountPointResolver the repository getters below need no null check.
        /// </summary>
        public MountPointWithPath GetMountPointFromPath(string cmpath)
        {
            MountPointResolverTree resolverTree = TryGetRepositoryResolverTreeFromPath(cmpath);
            if ((resolverTree == null) || (resolverTree.Mount == null))
                return mResolverTree.Mount;

            return resolverTree.Mount;
        }

        public RepositoryInfo GetRepositoryInfoFromPath(string cmpath)
        {
            MountPointWithPath mount = GetMountPointFromPath(cmpath);
            return mRepSpecResolver.GetRepInfo(mount.RepSpec);
        }

        public RepositorySpec GetRepositorySpecFromPath(string cmpath)
        {
            MountPointWithPath mount = GetMountPointFromPath(cmpath);
            return mount.RepSpec;
        }

        /// <summary>
        /// Segment zero is skipped because a leading slash splits off an empty string. For "/a/b/c"
        /// with a mount at "/a/b", the walk reaches node b, finds no c and returns b. Segment
        /// matching is ordinal and case-sensitive, and a trailing slash adds an empty segment that
        /// simply stops the walk.
        /// </summary>
        MountPointResolverTree TryGetRepositoryResolverTreeFromPath(string cmpath)
        {
            if (cmpath == string.Empty || cmpath == "/")
                return mResolverTree;

            string[] splittedPath = cmpath.Split('/');

            MountPointResolverTree currentNode = mResolverTree;
            for (int i = 1; i < splittedPath.Length; i++)
            {
                MountPointResolverTree childNode;
                if (!TryGetChildNode(currentNode, splittedPath[i], out childNode))
                {
                    return currentNode;
                }

                currentNode = childNode;
            }

            return currentNode;
        }

        class MountPointResolverTree
        {
            public string Name;
            public MountPointWithPath Mount;
            public Dictionary<string, MountPointResolverTree> Children;
        }

        void AddPathToResolverTree(LoadedMountPoint loadedMount)
        {
            // For loading path "/a/b" the split is "", "a", "b". A missing intermediate node a is
            // created carrying the current node's mount as it is at insertion time, and then b is
            // added with this mount.
            string[] splittedPath = loadedMount.LoadingPath.Split('/');

            MountPointResolverTree currentNode = mResolverTree;

            for (int i = 1; i < splittedPath.Length - 1; i++)
            {
                MountPointResolverTree childNode;
                if (!TryGetChildNode(currentNode, splittedPath[i], out childNode))
                {
                    childNode = AddChildNode(
                        currentNode, splittedPath[i], currentNode.Mount);
                }

                currentNode = childNode;
            }

            AddChildNode(currentNode,
                splittedPath[splittedPath.Length - 1], loadedMount.Mount);
        }

        MountPointResolverTree AddChildNode(
            MountPointResolverTree resolverTree,
            string name,
            MountPointWithPath mount)
        {
            MountPointResolverTree childNode = GetMountPointResolverTree(name, mount);

            if (resolverTree.Children == null)
                resolverTree.Children = new Dictionary<string, MountPointResolverTree>();

            // Indexer assignment overwrites any existing child with the same name, together with
            // its subtree.
            resolverTree.Children[childNode.Name] = childNode;

            return childNode;
        }

        bool TryGetChildNode(
            MountPointResolverTree parentNode,
            string name,
            out MountPointResolverTree node)
        {
            if (parentNode.Children == null)
            {
                node = null;
                return false;
            }

            return parentNode.Children.TryGetValue(name, out node);
        }

        MountPointResolverTree GetMountPointResolverTree(string name, MountPointWithPath mount)
        {
            MountPointResolverTree result = new MountPointResolverTree();
            result.Name = name;
            result.Mount = mount;
            return result;
        }

        MountPointResolverTree mResolverTree;
        IRepositorySpecResolver mRepSpecResolver;
    }
}
