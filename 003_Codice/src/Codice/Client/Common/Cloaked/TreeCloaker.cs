/*
 * Prunes a workspace tree in place by removing nodes whose full paths match the cloaked rules,
 * then removes directories left empty when they match too. Paths are tested as mount path plus
 * tree path. Pruning takes two passes that share a stack. A breadth-first walk removes cloaked
 * leaves and pushes the directories still holding children. Popping that stack then handles the
 * deepest directories first, so emptiness propagates upwards. CloakXlinksWithExceptionRules reuses
 * the second pass after removing childless, cloaked xlink nodes.
 */
using System;
using System.Collections.Generic;

using Codice.Client.Common.Cloaked;
using Codice.CM.Common.Matcher;
using Codice.CM.Common.Tree;

namespace Codice.Client.Common.Cloaked
{
    public static class TreeCloaker
    {
        public static TreeNode CloakTree(
            string treeCmPath,
            TreeNode tree,
            string mountPath,
            List<string> cloakedRules)
        {
            // With no tree or no rules there is nothing to cloak, and the same node is returned
            // unchanged.
            if (tree == null ||
                cloakedRules.Count == 0)
                return tree;

            Filter cloakedFilter = BuildFilter(cloakedRules);

            bool bTreeCmPathIsRoot = IsRootDir(treeCmPath);

            string mountTreePath = GetMoutTreePath(
                treeCmPath, mountPath);

            // A childless tree is a single leaf. It is kept if it is the root; otherwise it is
            // dropped entirely (null) when its own full path matches.
            if (!tree.HasChildren)
            {
                if (bTreeCmPathIsRoot)
                    return tree;

                return PathMatcher.Match(cloakedFilter, mountTreePath) ?
                    null : tree;
            }

            Queue<DirInfo> pendingDirsToWalk = new Queue<DirInfo>();

            pendingDirsToWalk.Enqueue(new DirInfo(
                IsRootDir(mountTreePath) ? "" : mountTreePath, tree));

            Stack<DirInfo> pendingDirsToFilter = new Stack<DirInfo>();

            FilterLeafts(cloakedFilter, pendingDirsToWalk, pendingDirsToFilter);

            FilterPendingDirs(cloakedFilter, pendingDirsToFilter);

            // If pruning emptied the tree itself, a non-root tree is removed when its own path is
            // cloaked. The root is always returned.
            if (tree.HasChildren || bTreeCmPathIsRoot)
                return tree;

            return PathMatcher.Match(cloakedFilter, mountTreePath) ? null : tree;
        }

        public static TreeNode CloakXlinksWithExceptionRules(
            string treeCmPath,
            TreeNode tree,
            string mountPath,
            List<string> xlinkPaths,
            List<string> cloakedRules)
        {
            // Returns the tree unchanged unless it has children and there are rules, xlinks and
            // exception rules under treeCmPath.
            if (tree == null ||
                cloakedRules.Count == 0 ||
                !tree.HasChildren)
                return tree;

            if (xlinkPaths.Count == 0)
                return tree;

            Filter cloakedFilter = BuildFilter(cloakedRules);

            if (!cloakedFilter.ContainsExceptionsUnder(treeCmPath))
                return tree;

            string mountTreePath = GetMoutTreePath(
                treeCmPath, mountPath);

            Stack<DirInfo> pendingDirsToFilter = new Stack<DirInfo>();

            // FilterXlinks receives the mount-based path here, and strips it from each xlink path
            // by length. The xlink paths must therefore start with that full path.
            FilterXlinks(mountTreePath, tree, xlinkPaths, cloakedFilter,
                pendingDirsToFilter);

            FilterPendingDirs(cloakedFilter, pendingDirsToFilter);

            if (tree.HasChildren || IsRootDir(treeCmPath))
                return tree;

            return PathMatcher.Match(cloakedFilter, mountTreePath) ? null : tree;
        }

        static void FilterXlinks(
            string treeCmPath,
            TreeNode tree,
            List<string> xlinkPaths,
            Filter cloakedFilter,
            Stack<DirInfo> pendingDirsToFilter)
        {
            // Sorting a copy leaves the caller's list untouched. The xlinks are then taken in the
            // reverse of PathHelper's path order.
            if (xlinkPaths.Count > 1)
            {
                xlinkPaths = new List<string>(xlinkPaths);
                xlinkPaths.Sort(PathHelper.GetPathSorter());
                xlinkPaths.Reverse();
            }

            // Used as a set of paths already pushed, so a directory shared by several xlinks is
            // pushed once.
            Dictionary<string, object> addedToPending =
                new Dictionary<string, object>();

            char[] sep = new char[] { '/' };

            foreach (string xlinkPath in xlinkPaths)
            {
                if (!PathMatcher.Match(cloakedFilter, xlinkPath))
                    continue;

                // Strips the tree prefix. Example: tree "/src" and xlink "/src/lib/x" give
                // "/lib/x", which splits into [lib, x].
                string xlinkRelativePath = 
                    treeCmPath == "/" ? xlinkPath : xlinkPath.Substring(treeCmPath.Length);

                string[] xlinkRelativePathLvls = xlinkRelativePath.Split(sep,
                    StringSplitOptions.RemoveEmptyEntries);

                List<DirInfo> xlinkParents = GetXlinkParents(
                    treeCmPath, tree, xlinkRelativePathLvls);

                // this actually shouldn't happen, but just in case...
                if (xlinkParents == null)
                    continue;

                TreeNode xlinkParent = xlinkParents[xlinkParents.Count - 1].Node;

                TreeNode xlinkToRemove = xlinkParent.GetChildByName(
                    xlinkRelativePathLvls[xlinkRelativePathLvls.Length - 1]);

                // possible, if (for example) the xlink tree node is
                // a symlink
                if (xlinkToRemove == null || xlinkToRemove.HasChildren)
                    continue;

                xlinkParent.RemoveChild(xlinkToRemove);

                // Only an xlink parent left empty can make its ancestors removable, so only then
                // is the whole chain queued.
                if (xlinkParent.HasChildren)
                    continue;

                foreach (DirInfo parent in xlinkParents)
                {
                    if (addedToPending.ContainsKey(parent.CmPath))
                        continue;

                    addedToPending[parent.CmPath] = null;
                    // The chain is pushed root first, so popping handles the deepest directory
                    // first, and an emptied child is removed before its parent is checked.
                    pendingDirsToFilter.Push(parent);
                }
            }
        }

        // note that this can return null in the case a symbolic
        // link xlink inside the tree...
        static List<DirInfo> GetXlinkParents(
            string treeCmPath,
            TreeNode tree,
            string[] xlinkRelativePathLvls)
        {
            // Returns the chain from the tree node down to the xlink's direct parent. Example:
            // levels [a, b, x] under "/" give "", "/a", "/a/b". The last level, the xlink itself,
            // is not walked.
            List<DirInfo> parents = new List<DirInfo>();
            parents.Add(new DirInfo(IsRootDir(treeCmPath) ? "" : treeCmPath, tree));

            string runningTreeCmPath = treeCmPath == "/" ?
                string.Empty : treeCmPath;

            TreeNode currentParent = tree;

            for (int i = 0; i < xlinkRelativePathLvls.Length - 1; i++)
            {
                string xlinkTreePathLvl = xlinkRelativePathLvls[i];

                currentParent = currentParent.GetChildByName(xlinkTreePathLvl);

                // A missing intermediate level makes the whole chain unusable, so null is returned
                // and the caller skips this xlink.
                if (currentParent == null)
                    return null;

                runningTreeCmPath = runningTreeCmPath + "/" + xlinkTreePathLvl;

                DirInfo dirInfo = new DirInfo(
                    runningTreeCmPath, currentParent);

                parents.Add(dirInfo);
            }

            return parents;
        }

        /// <summary>
        /// Joins mount and tree paths without doubling the slash. Mount "/" gives treeCmPath; tree
        /// "/" under mount "/m" gives "/m"; tree "/a" under "/m" gives "/m/a".
        /// </summary>
        static string GetMoutTreePath(string treeCmPath, string mountPath)
        {
            if (mountPath == "/")
                return treeCmPath;

            return treeCmPath == "/" ? mountPath : mountPath + treeCmPath;
        }

        static bool IsRootDir(string cmPath)
        {
            return cmPath == "/";
        }
        
        /// <summary>
        /// Pairs a tree node with its full path. The root carries "", so child paths are built by
        /// appending "/" and the name.
        /// </summary>
        class DirInfo
        {
            internal DirInfo(string cmPath, TreeNode node)
            {
                mCmPath = cmPath;
                mNode = node;
            }

            internal string CmPath { get { return mCmPath; } }
            internal TreeNode Node { get { return mNode; } }

            TreeNode mNode;
            string mCmPath;
      }
      
        static void FilterLeafts(
            Filter cloakedFilter,
            Queue<DirInfo> pendingToWalk,
            Stack<DirInfo> pendingToFilter)
        {
            while (pendingToWalk.Count > 0)
            {
                DirInfo currentDirInfo = pendingToWalk.Dequeue();

                // Walks children backwards so that RemoveChildAt does not shift the indexes still
                // to be visited.
                for (int i = currentDirInfo.Node.ChildrenCount - 1; i >= 0; i--)
                {
                    TreeNode currentChild = currentDirInfo.Node.GetChild(i);

                    string childCmPath = currentDirInfo.CmPath + "/" + currentChild.Name;

                    // A node with children is only queued, never removed here. Childless nodes,
                    // whether files or empty directories, are tested against the filter.
                    if (currentChild.HasChildren)
                    {
                        pendingToWalk.Enqueue(new DirInfo(childCmPath, currentChild));
                        continue;
                    }

                    if (!IsLeaftCloaked(childCmPath, currentChild, cloakedFilter))
                        continue;

                    currentDirInfo.Node.RemoveChildAt(i);
                }

                // A directory emptied here is not pushed. Its parent was pushed earlier, while the
                // child still had children, and checks it in FilterPendingDirs.
                if (!currentDirInfo.Node.HasChildren)
                    continue;

                pendingToFilter.Push(currentDirInfo);
            }
        }

        static bool IsLeaftCloaked(
            string path,
            TreeNode node,
            Filter cloakedFilter)
        {
            // A childless xlink node is kept when exception rules exist beneath its path. Such
            // nodes are left for CloakXlinksWithExceptionRules, which removes the ones that match
            // and are still childless.
            if (cloakedFilter.ContainsExceptionsUnder(path) &&
                XlinkTreeNode.IsXlinkNode(node))
            {
                return false;
            }

            return PathMatcher.Match(cloakedFilter, path);
        }

        static void FilterPendingDirs(
            Filter cloakedFilter,
            Stack<DirInfo> pendingToFilter)
        {
            while (pendingToFilter.Count > 0)
            {
                DirInfo currentDirInfo = pendingToFilter.Pop();

                for (int i = currentDirInfo.Node.ChildrenCount - 1; i >= 0; i--)
                {
                    TreeNode currentChild = currentDirInfo.Node.GetChild(i);

                    // Only directories left without children are candidates. Files were already
                    // decided in the first pass, and a non-empty directory is kept even if its
                    // path matches.
                    if (!currentChild.IsDirectory())
                        continue;

                    if (currentChild.HasChildren)
                        continue;

                    string childCmPath = currentDirInfo.CmPath + "/" + currentChild.Name;

                    if (!PathMatcher.Match(cloakedFilter, childCmPath))
                        continue;

                    currentDirInfo.Node.RemoveChildAt(i);
                }
            }
        }

        /// <summary>
        /// The comparer and case sensitivity come from PathHelper for the current file system.
        /// Rules are added in list order.
        /// </summary>
        static Filter BuildFilter(List<string> cloakedRules)
        {
            Filter cloakedFilter = new Filter(
                PathHelper.GetPathComparer(),
                PathHelper.GetPathComparison(),
                PathHelper.IsCaseInsensitiveFs());

            foreach (string cloakedRule in cloakedRules)
                cloakedFilter.AddRule(cloakedRule);

            return cloakedFilter;
        }

   }
}
