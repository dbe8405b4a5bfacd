/*
 * Looks nodes up by path and searches the in-memory node tree breadth-first. Path lookups split on
 * a separator, the OS one or '/' for cm paths, and descend by child name from the root; a path
 * that is a single separator means the root. The mount point methods walk a cm path and build a
 * MountPointWithPath at each xlink node they pass. Each xlink mount id is formed from the xlink
 * GUID and the enclosing mount's id. GetTotalSizes sums file sizes into TreeSizes buckets,
 * skipping virtual files.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Common.Matcher;
using Codice.CM.Common.Mount;
using Codice.Utils;

using VcsTray.Vfs.Writable.SharedCache;
using VcsTray.Vfs.Writable.Virtual;

namespace VcsTray.Vfs.Writable.Tree
{
    internal static class WalkTree
    {
        /// <summary>
        /// Returns null both for a missing name and for a reparse point met mid-path; the overload
        /// below tells the two apart.
        /// </summary>
        internal static Node Find(
            Node root,
            ReadOnlySpan<char> path)
        {
            bool mustReparse;
            return FindInPathHierarchy(
                root,
                path,
                Path.DirectorySeparatorChar,
                out mustReparse);
        }

        internal static Node Find(
            Node root,
            ReadOnlySpan<char> path,
            out bool mustReparse)
        {
            return FindInPathHierarchy(
                root,
                path,
                Path.DirectorySeparatorChar,
                out mustReparse);
        }

        /// <summary>
        /// Cm paths always use '/', whatever the OS separator is.
        /// </summary>
        internal static Node FindByCmPath(
            Node root,
            ReadOnlySpan<char> cmPath)
        {
            bool mustReparse;
            return FindInPathHierarchy(
                root,
                cmPath,
                '/',
                out mustReparse);
        }

        /// <summary>
        /// Breadth-first search, so the shallowest match wins; within one depth, children are tried
        /// in the order GetChildrenCopy returns them. The root itself is tested first.
        /// </summary>
        internal static Node FindFirst(Node root, Func<Node, bool> condition)
        {
            if (root == null)
                return null;

            Queue<Node> queue = new Queue<Node>();
            queue.Enqueue(root);

            while (queue.Count > 0)
            {
                Node currentNode = queue.Dequeue();

                if (condition(currentNode))
                    return currentNode;

                // Skips copying the child list of leaf nodes.
                if (currentNode.GetChildrenCount() == 0)
                    continue;

                List<Node> children = currentNode.GetChildrenCopy();

                foreach (Node node in children)
                    queue.Enqueue(node);
            }

            return null;
        }

        /// <summary>
        /// A null root gives null here rather than an empty list.
        /// </summary>
        internal static List<Node> FindAll(Node root, Func<Node, bool> condition)
        {
            if (root == null)
                return null;

            List<Node> result = new List<Node>();

            Queue<Node> queue = new Queue<Node>();
            queue.Enqueue(root);

            while (queue.Count > 0)
            {
                Node currentNode = queue.Dequeue();

                if (condition(currentNode))
                    result.Add(currentNode);

                if (currentNode.GetChildrenCount() == 0)
                    continue;

                List<Node> children = currentNode.GetChildrenCopy();

                foreach (Node node in children)
                    queue.Enqueue(node);
            }

            return result;
        }

        /// <summary>
        /// Collects controlled files under root whose root-relative path matches filter. Paths
        /// start empty, so file "a.txt" in directory "src" is matched as "/src/a.txt". The root is
        /// never matched itself, and neither private nodes nor anything under them is visited.
        /// </summary>
        internal static List<Node> FindControlledFilesMatches(Node root, Filter filter)
        {
            List<Node> result = new List<Node>();

            if (root == null ||
                !root.IsControlled() ||
                root.GetChildrenCount() == 0)
                return result;

            Queue<NodeWithPath> queue = new Queue<NodeWithPath>();
            queue.Enqueue(new NodeWithPath(root, string.Empty));

            while (queue.Count > 0)
            {
                NodeWithPath currentNodeWithPath = queue.Dequeue();

                List<Node> children = currentNodeWithPath.Node.GetChildrenCopy();

                foreach (Node node in children)
                {
                    if (!node.IsControlled())
                        continue;

                    // Directories are never matched against the filter; every non-empty controlled
                    // directory is queued so its files can be tested.
                    if (node.IsDirectory())
                    {
                        if (node.GetChildrenCount() == 0)
                            continue;

                        queue.Enqueue(
                            new NodeWithPath(node, currentNodeWithPath.Path + "/" + node.Name));
                    }
                    else
                    {
                        if (!PathMatcher.Match(filter, currentNodeWithPath.Path + "/" + node.Name))
                            continue;

                        result.Add(node);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the innermost mount point, either the workspace root or an xlink, that contains
        /// cmPath, or null if a segment is missing. Xlinks passed before the last segment go into
        /// parentXlinksNodesWithPath. For "/a/x1/b/x2", where x1 and x2 are xlinks, the result is
        /// x2's mount at "/a/x1/b/x2" and the list holds x1 at "/a/x1".
        /// </summary>
        internal static MountPointWithPath GetMountPointWithPath(
            Node root,
            ReadOnlySpan<char> cmPath,
            out List<NodeWithPath> parentXlinksNodesWithPath)
        {
            parentXlinksNodesWithPath = new List<NodeWithPath>();

            if (root == null)
                return null;

            Node node = root;
            MountPointWithPath mountPointWithPath = MountPointWithPath.BuildWorkspaceRootMountPoint(
                root.ControlledInfo.RepSpec);

            // "/" returns the root mount point with an empty parent list.
            if (cmPath.Length == 1 && cmPath[0] == '/')
                return mountPointWithPath;

            string path = string.Empty;

            foreach (Range range in cmPath.Split('/'))
            {
                // Only the empty segment before a leading '/' has End 0; segments after a doubled
                // or trailing '/' are still looked up, with an empty name.
                if (range.End.Value == 0)
                    continue;

                ReadOnlySpan<char> item = cmPath[range];

                node = node.GetChildByName(item);

                if (node == null)
                    return null;

                // Builds the mount path with a leading '/', for example "/a/x1".
                path = string.Concat(path, "/", item.ToString());

                Node.Controlled controlledInfo = node.ControlledInfo;

                if (controlledInfo == null)
                    continue;

                Codice.Client.Commands.Xlinks.ClientXlink xlinkInfo = controlledInfo.Xlink;

                if (xlinkInfo == null)
                    continue;

                // The id chains through the enclosing mount, so nested xlinks get distinct ids
                // even when their GUIDs repeat under different parents.
                mountPointWithPath = new MountPointWithPath(
                    MountPointId.BuildForXlink(xlinkInfo.GUID, mountPointWithPath.Mount.Id),
                    xlinkInfo.RepSpec,
                    path);

                // An xlink as the last segment is the result itself, so it is not listed as a
                // parent.
                if (range.End.Value == cmPath.Length)
                    return mountPointWithPath;

                parentXlinksNodesWithPath.Add(new NodeWithPath(node, path));
            }

            return mountPointWithPath;
        }

        /// <summary>
        /// Returns the root followed by each node along cmPath, or only the root for "/", or null
        /// if any name is missing. Unlike Find, it does not stop at reparse points.
        /// </summary>
        internal static List<Node> GetNodesFromTopToBottom(
            Node root,
            ReadOnlySpan<char> cmPath)
        {
            if (root == null)
                return null;

            Node node = root;

            List<Node> result = new List<Node>();
            result.Add(node);

            if (cmPath.Length == 1 && cmPath[0] == '/')
                return result;

            foreach (Range range in cmPath.Split('/'))
            {
                if (range.End.Value == 0)
                    continue;

                node = node.GetChildByName(cmPath[range]);

                if (node == null)
                    return null;

                result.Add(node);
            }

            return result;
        }

        /// <summary>
        /// Returns only the uncontrolled nodes along cmPath, each with its absolute path; the root
        /// is never included, and "/" gives an empty list. With "/a/b" where only b is private, the
        /// result is [(b, "/a/b")], because '/' is appended only after an entry is added.
        /// </summary>
        internal static List<NodeWithPath> GetPrivateNodesFromTopToBottom(
            Node root,
            ReadOnlySpan<char> cmPath)
        {
            if (root == null)
                return null;

            Node node = root;
            string path = "/";

            List<NodeWithPath> result = new List<NodeWithPath>();

            if (cmPath.Length == 1 && cmPath[0] == '/')
                return result;

            foreach (Range range in cmPath.Split('/'))
            {
                if (range.End.Value == 0)
                    continue;

                ReadOnlySpan<char> item = cmPath[range];

                node = node.GetChildByName(item);

                if (node == null)
                    return null;

                path += item.ToString();

                if (!node.IsControlled())
                    result.Add(new NodeWithPath(node, path));

                path += "/";
            }

            return result;
        }

        /// <summary>
        /// Lists the mount points enclosing the given one, from the workspace root down, excluding
        /// the target itself. A walk to "/a/x1/x2" stops at x2 because its GUID equals the target
        /// id and returns [root, x1]. A missing name returns what was gathered so far.
        /// </summary>
        internal static List<MountPointWithPath> GetParentMountPointsFromRootToBottom(
            Node root,
            MountPointWithPath mountPointWithPath)
        {
            if (root == null)
                return null;

            // Empty entries are removed, so leading, doubled and trailing slashes are ignored
            // here, unlike in the span-based splits above.
            string[] nodesName = mountPointWithPath.MountPath.Split(
                '/', StringSplitOptions.RemoveEmptyEntries);
            List<MountPointWithPath> result = new List<MountPointWithPath>();

            Node node = root;
            MountPointWithPath currentMountPointWithPath =
                MountPointWithPath.BuildWorkspaceRootMountPoint(root.ControlledInfo.RepSpec);

            string path = string.Empty;

            result.Add(currentMountPointWithPath);

            for (int i = 0; i < nodesName.Length; i++)
            {
                node = node.GetChildByName(nodesName[i]);

                if (node == null)
                    return result;

                path = path + "/" + nodesName[i];

                Node.Controlled controlled = node.ControlledInfo;

                if (controlled == null)
                    continue;

                if (controlled.Xlink == null)
                    continue;

                if (controlled.Xlink.GUID == mountPointWithPath.Id.Id)
                    return result;

                currentMountPointWithPath = new MountPointWithPath(
                    MountPointId.BuildForXlink(
                        controlled.Xlink.GUID, currentMountPointWithPath.Mount.Id),
                    controlled.Xlink.RepSpec,
                    path);

                result.Add(currentMountPointWithPath);
            }

            return result;
        }

        /// <summary>
        /// Returns null when the mount path has no node, when the node is private, or when it is
        /// not an xlink.
        /// </summary>
        internal static Codice.Client.Commands.Xlinks.ClientXlink GetClientXlink(
            Node root,
            MountPointWithPath mountPointWithPath)
        {
            Node xlinkNode = FindByCmPath(
                root,
                mountPointWithPath.MountPath);

            if (xlinkNode == null)
                return null;

            Node.Controlled controlledInfo = xlinkNode.ControlledInfo;

            return controlledInfo == null ? null : controlledInfo.Xlink;
        }

        /// <summary>
        /// For a file, returns its sizes unless it is virtual. For a directory, sums every file
        /// beneath it breadth-first; the directory itself adds nothing. Files found in virtualFiles
        /// by node id add nothing to any total.
        /// </summary>
        internal static TreeSizes GetTotalSizes(
            Node node,
            VirtualFiles virtualFiles,
            FileCache fileCache)
        {
            if (node == null)
                return new TreeSizes();

            TreeSizes result = new TreeSizes();

            if (!node.IsDirectory())
            {
                if (virtualFiles.Contains(node.GetNodeId()))
                    return result;

                TreeSizes.AddNodeSize(node, fileCache, ref result);
                return result;
            }

            if (node.GetChildrenCount() == 0)
                return result;

            Queue<Node> queue = new Queue<Node>();
            queue.Enqueue(node);

            while (queue.Count > 0)
            {
                Node treeNode = queue.Dequeue();

                List<Node> children = treeNode.GetChildrenCopy();

                foreach (Node child in children)
                {
                    if (!child.IsDirectory())
                    {
                        if (virtualFiles.Contains(child.GetNodeId()))
                            continue;

                        TreeSizes.AddNodeSize(child, fileCache, ref result);
                        continue;
                    }

                    // Empty directories are not queued, which saves a child copy.
                    if (child.GetChildrenCount() == 0)
                        continue;

                    queue.Enqueue(child);
                }
            }

            return result;
        }

        /// <summary>
        /// Sets mustReparse and returns null at the first reparse point that still has segments
        /// after it. A reparse point as the last segment is returned normally, because the check
        /// runs before each descent. With "\a\b" where a is a reparse point, the walk stops while
        /// handling "b".
        /// </summary>
        static Node FindInPathHierarchy(
            Node root,
            ReadOnlySpan<char> path,
            char separator,
            out bool mustReparse)
        {
            mustReparse = false;

            Node node = root;

            if (path.Length == 1 && path[0] == separator)
                return node;

            foreach (Range range in path.Split(separator))
            {
                // Skips the empty segment before a leading separator; later empty segments are
                // looked up as empty names.
                if (range.End.Value == 0)
                    continue;

                if (node.IsReparsePoint())
                {
                    mustReparse = true;
                    return null;
                }

                node = node.GetChildByName(path[range]);

                if (node == null)
                    return null;
            }

            return node;
        }

        internal struct NodeWithPath
        {
            internal readonly Node Node;
            internal readonly string Path;

            internal NodeWithPath(Node node, string path)
            {
                Node = node;
                Path = path;
            }
        }

        /// <summary>
        /// TotalSize and TotalPrivateSize use the size from GetFileInfo, while the cached and
        /// virtual totals use the revision size. Because they come from different sizes, the
        /// private, cached and virtual totals together need not equal TotalSize.
        /// </summary>
        internal struct TreeSizes
        {
            internal long TotalSize;
            internal long TotalCachedSize;
            internal long TotalPrivateSize;
            internal long TotalVirtualSize;

            internal static void AddNodeSize(
                Node node,
                FileCache fileCache,
                ref TreeSizes treeSizes)
            {
                treeSizes.TotalSize += (long)node.GetFileInfo().FileSize;

                if (!node.IsControlled())
                {
                    treeSizes.TotalPrivateSize += (long)node.GetFileInfo().FileSize;
                    return;
                }

                Node.Controlled controlled = node.ControlledInfo;

                // Checked-out files count as private even though they are controlled.
                if (controlled.IsCheckedOut)
                {
                    treeSizes.TotalPrivateSize += (long)node.GetFileInfo().FileSize;
                    return;
                }

                // The cache is keyed by server, repository id and revision id. A controlled, not
                // checked-out file that is not in the cache counts as virtual.
                if (fileCache.Contains(
                        controlled.RepSpec.Server,
                        controlled.RevInfo.RepId,
                        controlled.RevInfo.Id))
                {
                    treeSizes.TotalCachedSize += controlled.RevInfo.Size;
                    return;
                }

                treeSizes.TotalVirtualSize += controlled.RevInfo.Size;
            }
        }
    }
}
