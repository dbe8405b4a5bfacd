/*
 * Compares an old and a new Node tree and returns a flat list of Deleted, Created and Changed
 * notifications, with paths relative to the root. The walk is iterative, using a stack of
 * EquivalentNodes pairs. At each level, children are matched by name, and only directories present
 * on both sides are descended into. A subtree that appears or disappears as a whole is expanded by
 * ExplodeChildren into one notification per descendant. BuildPath joins the path segments and
 * drops the leading separator that an empty root path produces.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;

using VcsTray.Vfs.Writable.WinFsp;

namespace VcsTray.Vfs.Writable.Tree
{
    internal static class DiffTree
    {
        /// <summary>
        /// Pairs are popped LIFO, so the output follows traversal order rather than sorted path
        /// order. Within one directory level, deletions and changes are emitted before creations.
        /// </summary>
        internal static List<NotifyData> SimpleDiff(Node oldTree, Node newTree)
        {
            List<NotifyData> notifications = new List<NotifyData>();

            EquivalentNodes rootNodes = new EquivalentNodes(
                string.Empty, oldTree, newTree);

            Stack<EquivalentNodes> nodesToCompare =
                new Stack<EquivalentNodes>();
            nodesToCompare.Push(rootNodes);

            while (nodesToCompare.Count > 0)
            {
                EquivalentNodes currentNodes = nodesToCompare.Pop();
                Dictionary<string, Node> oldChildrenByName = GetChildrenIndexedByName(
                    currentNodes.OldNode);
                Dictionary<string, Node> newChildrenByName = GetChildrenIndexedByName(
                    currentNodes.NewNode);

                // Nodes deleted or changed
                foreach (Node oldChild in oldChildrenByName.Values)
                {
                    // Descendants of a removed node are listed first and then reversed, so
                    // children come before their parents. Example: removing a, which holds a/b/c,
                    // gives a/b, a/b/c from ExplodeChildren, reversed to a/b/c, a/b, and then a
                    // itself last.
                    if (!newChildrenByName.TryGetValue(
                            oldChild.Name, out Node newChild))
                    {
                        string pendingChangePath = BuildPath(
                            currentNodes.Path, oldChild.Name);

                        List<NotifyData> childNotifications = ExplodeChildren(oldChild,
                            pendingChangePath, NotifyType.Deleted);
                        childNotifications.Reverse();
                        notifications.AddRange(childNotifications);

                        // notice this is the single notification needed to really delete
                        // oldChild
                        notifications.Add(new NotifyData(
                            pendingChangePath, NotifyType.Deleted, oldChild.IsDirectory()));
                        continue;
                    }

                    // A file-to-directory swap, or the reverse, is reported as Deleted then
                    // Created on the same path. Neither side's descendants are listed
                    // individually.
                    if (oldChild.IsDirectory() != newChild.IsDirectory())
                    {
                        string pendingChangePath = BuildPath(currentNodes.Path, oldChild.Name);

                        notifications.Add(new NotifyData(
                            pendingChangePath, NotifyType.Deleted, oldChild.IsDirectory()));

                        notifications.Add(new NotifyData(
                            pendingChangePath, NotifyType.Created, newChild.IsDirectory()));

                        continue;
                    }

                    // Two matching directories produce no notification of their own; only their
                    // contents are compared, on a later pass of the loop.
                    if (oldChild.IsDirectory())
                    {
                        nodesToCompare.Push(new EquivalentNodes(
                            BuildPath(currentNodes.Path, oldChild.Name),
                            oldChild, newChild));
                        continue;
                    }

                    // For files, a change in controlled status alone is reported as Changed.
                    if (oldChild.IsControlled() != newChild.IsControlled())
                    {
                        string pendingChangePath = BuildPath(currentNodes.Path, oldChild.Name);
                        notifications.Add(new NotifyData(pendingChangePath,
                            NotifyType.Changed, newChild.IsDirectory()));
                        continue;
                    }

                    // Two uncontrolled files have nothing to compare here, so they never produce a
                    // notification.
                    if (!oldChild.IsControlled())
                        continue;

                    // Two controlled files differ only if their revision hashes differ; size and
                    // timestamps are not looked at.
                    if (!oldChild.ControlledInfo.RevInfo.Hash.Equals(
                            newChild.ControlledInfo.RevInfo.Hash))
                    {
                        string pendingChangePath = BuildPath(currentNodes.Path, oldChild.Name);
                        notifications.Add(new NotifyData(pendingChangePath,
                            NotifyType.Changed, newChild.IsDirectory()));
                    }
                }

                // Nodes created
                foreach (Node newChild in newChildrenByName.Values)
                {
                    // For a new node, the node's own Created notification comes before its
                    // descendants', so parents appear ahead of the entries inside them.
                    if (oldChildrenByName.ContainsKey(newChild.Name))
                        continue;

                    string pendingChangePath = BuildPath(currentNodes.Path, newChild.Name);

                    notifications.Add(new NotifyData(
                        pendingChangePath, NotifyType.Created, newChild.IsDirectory()));

                    notifications.AddRange(ExplodeChildren(newChild,
                        pendingChangePath, NotifyType.Created));
                }
            }

            return notifications;
        }

        /// <summary>
        /// The starting node itself is not included. The explicit stack gives a depth-first order
        /// in which each child's notification is added before any of its own descendants'. Leaves,
        /// meaning null or empty children lists, add nothing.
        /// </summary>
        static List<NotifyData> ExplodeChildren(
            Node node, string nodePath, NotifyType type)
        {
            List<NotifyData> notifications =
                new List<NotifyData>();

            // do not use a recursive implementation, risk of stack overflow
            Stack<NodeWithPath> nodesToExplode = new Stack<NodeWithPath>();
            nodesToExplode.Push(new NodeWithPath(node, nodePath));

            while (nodesToExplode.Count > 0)
            {
                NodeWithPath current = nodesToExplode.Pop();
                List<Node> children = current.Node.GetChildrenCopy();
                if (children == null || children.Count == 0)
                    continue;

                foreach (Node child in children)
                {
                    string pendingChangePath = BuildPath(current.Path, child.Name);
                    notifications.Add(new NotifyData(
                        pendingChangePath, type, child.IsDirectory()));
                    nodesToExplode.Push(new NodeWithPath(child, pendingChangePath));
                }
            }

            return notifications;
        }

        /// <summary>
        /// Dictionary.Add throws ArgumentException if two children share a name. The default string
        /// comparer is ordinal and case-sensitive, so names differing only in case are different
        /// keys.
        /// </summary>
        static Dictionary<string, Node> GetChildrenIndexedByName(Node node)
        {
            Dictionary<string, Node> childrenByName = new Dictionary<string, Node>();
            List<Node> children = node.GetChildrenCopy();
            if (children == null || children.Count == 0)
                return childrenByName;

            foreach (Node child in children)
                childrenByName.Add(child.Name, child);

            return childrenByName;
        }

        /// <summary>
        /// Example on Windows: an empty parent path plus "a" gives "\a", which is trimmed to "a".
        /// Then "a" plus "b" gives "a\b". The result is never empty, because the separator is
        /// always added, so indexing result[0] is valid.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        static string BuildPath(string parentPath, string childName)
        {
            string result = parentPath + Path.DirectorySeparatorChar + childName;
            return result[0] == Path.DirectorySeparatorChar ? result.Substring(1) : result;
        }

        /// <summary>
        /// Holds the two nodes found at the same relative Path in the old and new trees, so they
        /// can be compared together later.
        /// </summary>
        struct EquivalentNodes
        {
            internal EquivalentNodes(string path, Node oldNode, Node newNode)
            {
                Path = path;
                OldNode = oldNode;
                NewNode = newNode;
            }

            internal string Path;
            internal Node OldNode;
            internal Node NewNode;
        }

        /// <summary>
        /// Holds a node with its relative path, so ExplodeChildren can build child paths without
        /// walking back up to parents.
        /// </summary>
        struct NodeWithPath
        {
            internal NodeWithPath(Node node, string path)
            {
                Node = node;
                Path = path;
            }

            internal Node Node;
            internal string Path;
        }
    }
}
