/*
 * Finds nodes in a tree of changed nodes by name, status, instance, equality or slash-separated
 * path. It also collects every node that matches one or more paths. GetChildByName skips deleted
 * and move-source children, so FindNodeForPath follows only the live entries. The alternatives
 * search works differently: AddCmPath first merges the requested paths into a PathTreeNode trie.
 * GetAlternatives then walks the changed tree breadth-first alongside that trie, carrying
 * PathCandidate pairs, and follows every child whose name matches, whatever its status.
 */
using System;
using System.Collections.Generic;
using Codice.Utils;

namespace Codice.CM.Common.Tree
{
    public static class FindChangedNode
    {
        /// <summary>
        /// Returns the first child whose name equals the span under the given comparison, or null
        /// when the node is null or has no children. For example, with a deleted 'a.txt' and an
        /// added 'a.txt' as siblings, the added one is returned.
        /// </summary>
        public static T GetChildByName<T>(
            T node,
            ReadOnlySpan<char> name,
            StringComparison stringComparison)
            where T : ChangedNode
        {
            if (node == null || !node.HasChildren)
                return null;

            foreach (T child in node.Children)
            {
                if (child.Deleted || child.MovedSrc)
                    continue;

                if (name.Equals(child.Name, stringComparison))
                    return child;
            }

            return null;
        }

        /// <summary>
        /// Unlike GetChildByName, this does not filter on the Deleted or MovedSrc flags; the only
        /// filter is an exact status match before the name test.
        /// </summary>
        public static T GetRawChildByNameAndStatus<T>(
            T node,
            ReadOnlySpan<char> name,
            TreeNodeStatus status,
            StringComparison stringComparison)
            where T : ChangedNode
        {
            if (!node.HasChildren)
                return null;

            foreach (T child in node.Children)
            {
                if (child.Status != status)
                    continue;

                if (name.Equals(child.Name, stringComparison))
                    return child;
            }

            return null;
        }

        /// <summary>
        /// Compares with the == operator, whereas GetChildByEquality calls Equals; returns null
        /// when node is not found among the parent's children.
        /// </summary>
        public static T GetChildByReference<T>(T parent, T node)
            where T : ChangedNode
        {
            if (parent == null || !parent.HasChildren)
                return null;

            foreach (T child in parent.Children)
            {
                if (node == child)
                    return child;
            }

            return null;
        }

        /// <summary>
        /// The result is the parent's own child instance that Equals node, which need not be the
        /// same object that was passed in.
        /// </summary>
        public static T GetChildByEquality<T>(T parent, T node)
            where T : ChangedNode
        {
            if (parent == null || !parent.HasChildren)
                return null;

            foreach (T child in parent.Children)
            {
                if (child.Equals(node))
                    return child;
            }

            return null;
        }

        /// <summary>
        /// Resolves the path one segment at a time through GetChildByName, and a lone '/' yields
        /// the tree itself. For example, '/src/a.cs' splits into '', 'src' and 'a.cs'; 'src' is
        /// looked up under the tree and 'a.cs' under that result. A missing segment, or a null tree
        /// with a non-root path, gives null.
        /// </summary>
        public static T FindNodeForPath<T>(
            ReadOnlySpan<char> cmPath,
            T changedTree,
            StringComparison nameComparison)
            where T : ChangedNode
        {
            if (cmPath.Length == 1 && cmPath[0] == '/')
                return changedTree;

            T currentNode = changedTree;

            foreach (var rangeChunk in cmPath.Split('/'))
            {
                // An empty chunk, such as the one before the leading slash or after a trailing or
                // doubled slash, names no child.
                if (cmPath[rangeChunk].IsEmpty)
                    continue;

                currentNode = GetChildByName(
                    currentNode,
                    cmPath[rangeChunk],
                    nameComparison);

                if (currentNode == null)
                    return null;
            }
            return currentNode;
        }

        /// <summary>
        /// Returns null for a null root or an empty path, and only the root for '/'. Otherwise
        /// every node along the path is followed, including deleted and moved-source entries. For
        /// example, if the root holds a deleted and an added child both named 'src', both are
        /// returned for '/src'.
        /// </summary>
        public static IList<T> GetAlternativesForCmPath<T>(
            string cmPath,
            T root,
            IEqualityComparer<string> pathComparer)
            where T : ChangedNode
        {
            PathTreeNode pathTree;

            if (root == null || string.IsNullOrEmpty(cmPath))
                return null;

            if ("/".Equals(cmPath))
                return new List<T> { root };

            pathTree = new PathTreeNode();
            AddCmPath(cmPath, pathTree, pathComparer);
            return GetAlternatives(pathTree, root);
        }

        /// <summary>
        /// All paths go into one trie, so shared prefixes are walked once and repeated paths
        /// collapse into one. Returns null when the root is null or the list is null or empty.
        /// </summary>
        public static IList<T> GetAlternativesForCmPaths<T>(
            IList<string> cmPaths,
            T root,
            IEqualityComparer<string> pathComparer)
            where T : ChangedNode
        {
            if (root == null || cmPaths == null || cmPaths.Count == 0)
                return null;

            PathTreeNode pathTree = new PathTreeNode();
            foreach (string path in cmPaths)
                AddCmPath(path, pathTree, pathComparer);

            return GetAlternatives(pathTree, root);
        }

        /// <summary>
        /// Breadth-first walk pairing each changed node with the matching node of the name tree; a
        /// changed node is collected when its name-tree node ends a requested path, that is when a
        /// whole path has been consumed.
        /// </summary>
        static IList<T> GetAlternatives<T>(PathTreeNode pathsTree, T chgTree)
            where T : ChangedNode
        {
            List<T> result;
            Queue<PathCandidate<T>> openPaths;

            if (pathsTree == null)
                return null;

            result = new List<T>();

            // A root that ends a path means a path had no segments, so the tree root itself
            // matches; a leaf root is then the only match.
            if (pathsTree.IsPathEnd)
                result.Add(chgTree);

            if (pathsTree.IsLeaf)
                return result;

            // Each queued pair holds a changed node and the trie node at the same depth.
            openPaths = new Queue<PathCandidate<T>>();
            openPaths.Enqueue(new PathCandidate<T>(chgTree, pathsTree));

            while (openPaths.Count > 0)
            {
                ProcessCandidate(openPaths.Dequeue(), result, openPaths);
            }

            return result;
        }

        /// <summary>
        /// Tests every child of the changed node against the trie node's children, so several
        /// children with the same name all continue along the path.
        /// </summary>
        static void ProcessCandidate<T>(
            PathCandidate<T> candidate,
            List<T> result,
            Queue<PathCandidate<T>> openPaths)
            where T : ChangedNode
        {
            PathTreeNode childPath;

            if (!candidate.ChgNode.HasChildren)
                return;

            foreach (T childChgNode in candidate.ChgNode.Children)
            {
                if (!candidate.PathNode.IsInValidPath(childChgNode.Name, out childPath))
                    continue;

                // A name that ends a requested path is collected; its subtree is searched further
                // only when a longer requested path goes through it.
                if (childPath.IsPathEnd)
                    result.Add(childChgNode);

                if (childPath.IsLeaf)
                    continue;

                openPaths.Enqueue(new PathCandidate<T>(childChgNode, childPath));
            }
        }

        /// <summary>
        /// Empty segments are dropped, so '/a//b/' and 'a/b' add the same path. A path with no
        /// segments, such as '/', marks the trie root itself as a path end.
        /// </summary>
        static void AddCmPath(string cmPath, PathTreeNode tree, IEqualityComparer<string> pathComparer)
        {
            PathTreeNode currentParent;
            string[] chunks = cmPath.Split(
                new char[] { '/' },
                StringSplitOptions.RemoveEmptyEntries);

            currentParent = tree;

            foreach (string chunk in chunks)
            {
                currentParent = currentParent.AddChild(chunk, pathComparer);
            }

            currentParent.IsPathEnd = true;
        }

        /// <summary>
        /// Trie of path segments whose child keys use the caller's comparer; IsPathEnd marks the
        /// node where a path ends, which may still have children when one path is a prefix of
        /// another.
        /// </summary>
        class PathTreeNode
        {
            internal PathTreeNode()
            {
            }

            internal bool IsLeaf
            {
                get
                {
                    return mChildren == null || mChildren.Count == 0;
                }
            }

            /// <summary>
            /// A name equal under the comparer reuses the existing child, which is how shared
            /// prefixes merge. The dictionary keeps the comparer passed on the first call for this
            /// node.
            /// </summary>
            internal PathTreeNode AddChild(string name, IEqualityComparer<string> pathComparer)
            {
                if (mChildren == null)
                    mChildren = new Dictionary<string, PathTreeNode>(pathComparer);

                if (mChildren.TryGetValue(name, out PathTreeNode child))
                    return child;

                child = new PathTreeNode();
                mChildren.Add(name, child);
                return child;
            }

            /// <summary>
            /// Looks the name up with the trie's comparer; a node with no children matches nothing.
            /// </summary>
            internal bool IsInValidPath(string name, out PathTreeNode childPathNode)
            {
                if (mChildren == null)
                {
                    childPathNode = null;
                    return false;
                }

                return mChildren.TryGetValue(name, out childPathNode);
            }

            internal bool IsPathEnd;

            Dictionary<string, PathTreeNode> mChildren;
        };

        /// <summary>
        /// Pairs a changed node with the trie node that stands for the same depth of the path.
        /// </summary>
        struct PathCandidate<T>
            where T : ChangedNode
        {
            internal PathCandidate(T chgNode, PathTreeNode pathNode)
            {
                ChgNode = chgNode;
                PathNode = pathNode;
            }

            internal readonly PathTreeNode PathNode;
            internal readonly T ChgNode;
        };
    }
}
