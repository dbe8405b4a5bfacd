/*
 * Builds a new changed tree that holds only the changes under a set of requested paths, taken from
 * a full workspace changed tree. ForCmPaths sorts the paths and, when recursive, drops nested
 * ones. It then fills parent and move caches over the full tree. For each path it finds the
 * matching node, either through its parent directory or through alternatives, and copies that node
 * and its ancestors as shallow clones under a cloned root. Moves and deletions pull in
 * dependencies: a move destination brings its source along, a requested move source only passes if
 * its destination is also requested, and a deleted directory needs the destinations of content
 * moved out of it. Each error either throws or is collected in ignoredErrors, depending on
 * bIgnoreErrors.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common.Mount;
using Codice.LogWrapper;

namespace Codice.CM.Common.Tree
{
    public static class BuildWorkspaceChangedTree
    {
        /// <summary>
        /// Returns null when there is no tree or no path. With errors ignored, ignoredErrors.Count
        /// also counts entries the caller put in the list before the call, and any such entry with
        /// an empty result gives null instead of an empty root.
        /// </summary>
        public static T ForCmPaths<T>(
            IList<string> cmPaths,
            bool bRecursive,
            T changedTree,
            bool bIgnoreErrors,
            List<ItemError> ignoredErrors,
            IEqualityComparer<string> pathComparer,
            StringComparison pathComparison)
            where T : WorkspaceTreeChangedNode, new()
        {
            if (changedTree == null || cmPaths.Count == 0)
                return null;

            // The copy keeps the caller's list in its order; the unfiltered cmPaths is still what
            // dependency checks search. Sorting puts an ancestor, being a prefix, before its
            // descendants, which FilterUnneededPaths relies on.
            List<string> cmPathsCopy = new List<string>(cmPaths);
            cmPathsCopy.Sort();

            // The sorted copy puts "/" first when present, so the whole tree is cloned whenever
            // "/" is among the paths given.
            if (bRecursive && cmPathsCopy[0] == "/")
                return CloneTree.CloneFullTree(changedTree);

            // For example, ["/a", "/a/b", "/ab"] becomes ["/a", "/ab"], so the "/a" subtree is not
            // walked twice.
            if (bRecursive)
                FilterUnneededPaths(cmPathsCopy, pathComparer, pathComparison);

            MovedReferenceCache<T> chgMovedReferenceCache = new MovedReferenceCache<T>();
            ParentNodeCache<T> chgParentNodeCache = new ParentNodeCache<T>();
            // The caches are built once over the whole changed tree and start at the workspace
            // root mount. Every later parent, full path, mount id and move counterpart lookup
            // depends on them.
            FillReferencesCaches.Fill(MountPointId.WORKSPACE_ROOT, changedTree, chgMovedReferenceCache, chgParentNodeCache);

            // Every node placed in the result is a shallow clone, so the changed tree itself is
            // never modified.
            T resultTree = CloneTree.ShallowCloneNode(changedTree);
            foreach (string cmPath in cmPathsCopy)
            {
                // TryAddPath returns false only when no node at all is found for the path.
                // Dependency failures are reported by their own handlers and still count as found.
                if (TryAddPath(
                        cmPath, changedTree, cmPaths,
                        bRecursive, bIgnoreErrors, ignoredErrors,
                        pathComparer, pathComparison,
                        chgMovedReferenceCache, chgParentNodeCache, resultTree))
                    continue;

                HandleNotChangeError(cmPath, bIgnoreErrors, ignoredErrors);
            }

            if (!bIgnoreErrors || ignoredErrors.Count == 0)
                return resultTree;

            if (resultTree.HasChildren)
                return resultTree;

            return null;
        }

        /// <summary>
        /// "/" is accepted without adding anything, since a recursive "/" was already served by a
        /// full clone. For "/src/a.cs" the parent "/src" is looked up and its children are matched
        /// on the name "a.cs" with pathComparison. Several children may share that name, such as a
        /// deleted item and an added one, and each match is processed.
        /// </summary>
        static bool TryAddPath<T>(
            string requestedCmPath, T changedTree, IList<string> cmPaths, bool bRecursive,
            bool bIgnoreErrors, List<ItemError> ignoredErrors,
            IEqualityComparer<string> pathComparer, StringComparison pathComparison,
            MovedReferenceCache<T> chgMovedReferenceCache, ParentNodeCache<T> chgParentNodeCache,
            T resultTree)
            where T : WorkspaceTreeChangedNode, new()
        {
            if (requestedCmPath == "/")
                return true;

            ReadOnlySpan<char> parentCmPath = CmPath.GetParent(requestedCmPath.AsSpan());

            T parentNode = FindChangedNode.FindNodeForPath(parentCmPath, changedTree, pathComparison);
            // A missing parent, or one with no children, sends the lookup to the alternatives.
            if (parentNode == null || !parentNode.HasChildren)
            {
                return BuildFromAlternatives(
                    requestedCmPath, changedTree, cmPaths,
                    bRecursive, bIgnoreErrors, ignoredErrors,
                    pathComparer, pathComparison,
                    chgMovedReferenceCache, chgParentNodeCache,
                    resultTree);
            }

            ReadOnlySpan<char> cmPathName = CmPath.GetName(requestedCmPath.AsSpan());

            bool bFound = false;
            foreach (T child in parentNode.Children)
            {
                if (!cmPathName.Equals(child.Name, pathComparison))
                    continue;

                bFound = true;
                ProcessRequestedChanged(
                    requestedCmPath, child, cmPaths,
                    bRecursive, bIgnoreErrors, ignoredErrors,
                    pathComparer, pathComparison,
                    chgMovedReferenceCache, chgParentNodeCache,
                    resultTree);
            }

            if (bFound)
                return true;

            return BuildFromAlternatives(
                requestedCmPath, changedTree, cmPaths,
                bRecursive, bIgnoreErrors, ignoredErrors,
                pathComparer, pathComparison,
                chgMovedReferenceCache, chgParentNodeCache,
                resultTree);
        }

        /// <summary>
        /// Each node that GetAlternativesForCmPath returns is processed as if it had been
        /// requested. The method returns false only when that call gives null or an empty list.
        /// </summary>
        static bool BuildFromAlternatives<T>(
            string requestedCmPath, T changedTree, IList<string> cmPaths,
            bool bRecursive,
            bool bIgnoreErrors, List<ItemError> ignoredErrors,
            IEqualityComparer<string> pathComparer, StringComparison pathComparison,
            MovedReferenceCache<T> chgMovedReferenceCache, ParentNodeCache<T> chgParentNodeCache,
            T resultTree)
            where T : WorkspaceTreeChangedNode, new()
        {
            IList<T> nodesFound = FindChangedNode.GetAlternativesForCmPath(
                requestedCmPath, changedTree, pathComparer);

            if (nodesFound == null || nodesFound.Count == 0)
                return false;

            foreach (T nodeFound in nodesFound)
            {
                ProcessRequestedChanged(
                    requestedCmPath, nodeFound, cmPaths,
                    bRecursive, bIgnoreErrors, ignoredErrors,
                    pathComparer, pathComparison,
                    chgMovedReferenceCache, chgParentNodeCache,
                    resultTree);
            }

            return true;
        }

        /// <summary>
        /// The order matters. A moved source is only checked here and never added. It enters the
        /// result when its destination is processed, through TryAddMovedSource. A deleted node
        /// needs its moved-out content to be covered by the request. Only then are the node and its
        /// ancestors added.
        /// </summary>
        static void ProcessRequestedChanged<T>(
            string requestedCmPath, T requestedNode, IList<string> cmPaths,
            bool bRecursive,
            bool bIgnoreErrors, List<ItemError> ignoredErrors,
            IEqualityComparer<string> pathComparer, StringComparison pathComparison,
            MovedReferenceCache<T> chgMovedReferenceCache, ParentNodeCache<T> chgParentNodeCache,
            T resultTree)
            where T : WorkspaceTreeChangedNode, new()
        {
            if (requestedNode.MovedSrc)
            {
                CheckMoveSourceDependency(
                    requestedNode, requestedCmPath, cmPaths,
                    bRecursive, bIgnoreErrors, ignoredErrors,
                    pathComparer, pathComparison,
                    chgMovedReferenceCache, chgParentNodeCache);
                return;
            }

            if (requestedNode.Deleted &&
                !CheckDeleteContentDependencies(
                    requestedCmPath, requestedNode, cmPaths,
                    bRecursive, bIgnoreErrors, ignoredErrors,
                    pathComparer, pathComparison,
                    chgMovedReferenceCache, chgParentNodeCache))
            {
                return;
            }

            T resultNode = AddNodeToResult(
                requestedNode, requestedCmPath, cmPaths,
                bRecursive, bIgnoreErrors, ignoredErrors,
                pathComparer, pathComparison,
                chgMovedReferenceCache, chgParentNodeCache,
                resultTree);

            // Null means an ancestor could not be added, and the error is already reported.
            if (resultNode == null)
                return;

            // A move destination needs its source in the result too. TryAddMovedSource adds the
            // source with its own ancestors.
            if (requestedNode.MovedDst &&
                !TryAddMovedSource(requestedNode, requestedCmPath, cmPaths,
                    bRecursive, bIgnoreErrors, ignoredErrors,
                    pathComparer, pathComparison,
                    chgMovedReferenceCache, chgParentNodeCache,
                    resultTree))
            {
                CleanNotValidNode(resultNode, resultTree);
                return;
            }

            // Deleted and moved-source nodes are copied without their children. A non-recursive
            // request stops at the node itself.
            if (resultNode.Deleted ||
                resultNode.MovedSrc ||
                !bRecursive)
                return;

            AddChildren(
                resultNode, requestedNode, requestedCmPath, true, cmPaths,
                bRecursive, bIgnoreErrors, ignoredErrors,
                pathComparer, pathComparison,
                chgMovedReferenceCache, chgParentNodeCache,
                resultTree);
        }

        /// <summary>
        /// With no moves anywhere in the tree there is nothing to check. Otherwise every moved
        /// source below the deleted node must have its destination covered by the requested paths.
        /// Each uncovered destination is reported and makes the result false.
        /// </summary>
        static bool CheckDeleteContentDependencies<T>(
            string requestedCmPath, T requestedNode, IList<string> cmPaths,
            bool bRecursive, bool bIgnoreErrors, List<ItemError> ignoredErrors,
            IEqualityComparer<string> pathComparer, StringComparison pathComparison,
            MovedReferenceCache<T> chgMovedReferenceCache, ParentNodeCache<T> chgParentNodeCache)
            where T : ChangedNode
        {
            if (chgMovedReferenceCache.IsEmpty())
                return true;

            List<T> movedSources = FindMoveSrcsInside(requestedNode);

            bool bCheckIn = true;
            foreach (T src in movedSources)
            {
                MountPointId mountId = GetNodeMountPointId.GetMountPointId(src, chgParentNodeCache);
                if (!chgMovedReferenceCache.TryGetDestination(mountId, src, out T movedDestination))
                {
                    HandleError(
                        GetNodePath.GetFullCmPath(src, chgParentNodeCache),
                        new ArgumentNullException("Moved destination"),
                        bIgnoreErrors, ignoredErrors);
                    continue;
                }

                string movedDestinationCmPath = GetNodePath.GetFullCmPath(movedDestination, chgParentNodeCache);
                if (IsPathIncluded(
                        movedDestinationCmPath, cmPaths, bRecursive, pathComparer, pathComparison))
                    continue;

                HandleChangeMustBeSelectedError(
                    requestedCmPath, movedDestinationCmPath,
                    bIgnoreErrors, ignoredErrors);
                bCheckIn = false;
            }

            return bCheckIn;
        }

        /// <summary>
        /// Passes when the destination path of the moved node is covered by the request. For
        /// example, with "/old/x" moved to "/new/x", a recursive request for "/new" covers it.
        /// Returns false after reporting when the cache has no destination or the destination is
        /// not requested.
        /// </summary>
        static bool CheckMoveSourceDependency<T>(
            T src, string requestedCmPath, IList<string> cmPaths,
            bool bRecursive, bool bIgnoreErrors, List<ItemError> ignoredErrors,
            IEqualityComparer<string> pathComparer, StringComparison pathComparison,
            MovedReferenceCache<T> chgMovedReferenceCache, ParentNodeCache<T> chgParentNodeCache)
            where T : ChangedNode
        {
            MountPointId mountId = GetNodeMountPointId.GetMountPointId(src, chgParentNodeCache);
            if (!chgMovedReferenceCache.TryGetDestination(mountId, src, out T movedDestination))
            {
                HandleError(
                    GetNodePath.GetFullCmPath(src, chgParentNodeCache),
                    new ArgumentNullException("Moved destination"),
                    bIgnoreErrors, ignoredErrors);
                return false;
            }

            string movedDestinationCmPath = GetNodePath.GetFullCmPath(movedDestination, chgParentNodeCache);
            if (IsPathIncluded(
                    movedDestinationCmPath, cmPaths, bRecursive, pathComparer, pathComparison))
                return true;

            HandleDestinationMustBeCheckedIn(
                requestedCmPath, movedDestinationCmPath, bIgnoreErrors, ignoredErrors);
            return false;
        }

        /// <summary>
        /// Walks breadth-first and collects every descendant marked MovedSrc, but not the node
        /// itself. Only nodes with children are queued.
        /// </summary>
        static List<T> FindMoveSrcsInside<T>(T node) where T : ChangedNode
        {
            List<T> movedSrcs = new List<T>();

            if (!node.HasChildren)
                return movedSrcs;

            Queue<T> queue = new Queue<T>();
            queue.Enqueue(node);

            while (queue.Count > 0)
            {
                T parent = queue.Dequeue();

                foreach (T child in parent.Children)
                {
                    if (child.MovedSrc)
                        movedSrcs.Add(child);

                    if (!child.HasChildren)
                        continue;

                    queue.Enqueue(child);
                }
            }

            return movedSrcs;
        }

        /// <summary>
        /// Copies the subtree of changedNode under resultNode, recursing into each child. A child
        /// already present in the result is descended into rather than cloned again. Moved sources
        /// are only checked, so they come in later through their destinations. Any failed child
        /// sets bErrors, and at the end resultNode is handed to CleanNotValidNode.
        /// </summary>
        static void AddChildren<T>(
            T resultNode, T changedNode,
            string requestedCmPath, bool bCheckMvParentDependencies, IList<string> cmPaths,
            bool bRecursive, bool bIgnoreErrors, List<ItemError> ignoredErrors,
            IEqualityComparer<string> pathComparer, StringComparison pathComparison,
            MovedReferenceCache<T> chgMovedReferenceCache, ParentNodeCache<T> chgParentNodeCache,
            T resultTree)
            where T : WorkspaceTreeChangedNode, new()
        {
            if (!changedNode.HasChildren)
                return;

            bool bErrors = false;
            foreach (T child in changedNode.Children)
            {
                // Built from the requested path so that error messages name paths as the caller
                // gave them.
                string childCmPath = CmPath.Combine(requestedCmPath, child.Name);

                T resultChild = FindChangedNode.GetChildByEquality(resultNode, child);
                if (resultChild != null)
                {
                    if (!child.HasChildren)
                        continue;

                    AddChildren(
                        resultChild, child, childCmPath, bCheckMvParentDependencies, cmPaths,
                        bRecursive, bIgnoreErrors, ignoredErrors,
                        pathComparer, pathComparison,
                        chgMovedReferenceCache, chgParentNodeCache,
                        resultTree);
                    continue;
                }

                if (child.MovedSrc)
                {
                    if (!CheckMoveSourceDependency(
                            child, childCmPath, cmPaths, bRecursive, bIgnoreErrors, ignoredErrors,
                            pathComparer, pathComparison,
                            chgMovedReferenceCache, chgParentNodeCache))
                    {
                        bErrors = true;
                    }

                    continue;
                }

                if (child.Deleted &&
                    !CheckDeleteContentDependencies(
                        childCmPath, child, cmPaths, bRecursive, bIgnoreErrors, ignoredErrors,
                        pathComparer, pathComparison,
                        chgMovedReferenceCache, chgParentNodeCache))
                {
                    bErrors = true;
                    continue;
                }

                // The child is added before its move source is tried, so it has to be removed
                // again when that fails.
                resultChild = AddResultChild(resultNode, child);

                if (child.MovedDst &&
                    !TryAddMovedSource(child, childCmPath, cmPaths,
                        bRecursive, bIgnoreErrors, ignoredErrors,
                        pathComparer, pathComparison,
                        chgMovedReferenceCache, chgParentNodeCache,
                        resultTree))
                {
                    resultNode.RemoveChild(resultChild);
                    bErrors = true;
                    continue;
                }

                AddChildren(
                    resultChild, child, childCmPath, bCheckMvParentDependencies, cmPaths,
                    bRecursive, bIgnoreErrors, ignoredErrors,
                    pathComparer, pathComparison,
                    chgMovedReferenceCache, chgParentNodeCache,
                    resultTree);
            }

            if (!bErrors)
                return;

            CleanNotValidNode(resultNode, resultTree);
        }

        /// <summary>
        /// A node with no cached parent is the changed tree root, which maps to the result root.
        /// Otherwise the ancestor chain is ensured first. The node is then reused if already
        /// present, or else cloned. Returns null when an ancestor is refused.
        /// </summary>
        static T AddNodeToResult<T>(
            T node, string requestedCmPath, IList<string> cmPaths,
            bool bRecursive, bool bIgnoreErrors, List<ItemError> ignoredErrors,
            IEqualityComparer<string> pathComparer, StringComparison pathComparison,
            MovedReferenceCache<T> chgMovedReferenceCache, ParentNodeCache<T> chgParentNodeCache,
            T resultTree)
            where T : WorkspaceTreeChangedNode, new()
        {
            if (!chgParentNodeCache.TryGetParent(node, out T parent))
                return resultTree;

            T resultParent = AddParentToResult(
                parent, requestedCmPath, cmPaths,
                bRecursive, bIgnoreErrors, ignoredErrors,
                pathComparer, pathComparison,
                chgMovedReferenceCache, chgParentNodeCache,
                resultTree);

            if (resultParent == null)
                return null;

            T resultNode = FindChangedNode.GetChildByEquality(resultParent, node);
            if (resultNode != null)
                return resultNode;

            return AddResultChild(resultParent, node);
        }

        /// <summary>
        /// Climbs from parent to the root through the cache, pushing every node except the root.
        /// Popping then goes top-down: for parent "/a/b" it gives "a", then "b". The parameter
        /// parent is reused as the out variable of the climb.
        /// </summary>
        static T AddParentToResult<T>(
            T parent, string requestedCmPath, IList<string> cmPaths,
            bool bRecursive, bool bIgnoreErrors, List<ItemError> ignoredErrors,
            IEqualityComparer<string> pathComparer, StringComparison pathComparison,
            MovedReferenceCache<T> chgMovedReferenceCache, ParentNodeCache<T> chgParentNodeCache,
            T resultTree)
            where T : WorkspaceTreeChangedNode, new()
        {
            Stack<T> pathStack = new Stack<T>();

            T node = parent;
            while (chgParentNodeCache.TryGetParent(node, out parent))
            {
                pathStack.Push(node);
                node = parent;
            }

            T resultParent = resultTree;
            while (pathStack.Count > 0)
            {
                T pathNode = pathStack.Pop();

                T resultNode = FindChangedNode.GetChildByEquality(resultParent, pathNode);
                if (resultNode != null)
                {
                    resultParent = resultNode;
                    continue;
                }

                // A missing ancestor is checked before it is cloned. A refusal aborts the whole
                // chain and returns null.
                if (!CheckCanChildBeAdded(
                        pathNode, resultParent,
                        requestedCmPath, cmPaths,
                        bRecursive, bIgnoreErrors, ignoredErrors,
                        pathComparer, pathComparison,
                        chgMovedReferenceCache, chgParentNodeCache))
                    return null;

                resultParent = AddResultChild(resultParent, pathNode);

                // An ancestor that is a move destination pulls in its source, which can recurse
                // back through AddNodeToResult.
                if (!pathNode.MovedDst)
                    continue;

                if (TryAddMovedSource(
                        pathNode, requestedCmPath, cmPaths,
                        bRecursive, bIgnoreErrors, ignoredErrors,
                        pathComparer, pathComparison,
                        chgMovedReferenceCache, chgParentNodeCache,
                        resultTree))
                    continue;

                // The cleanup is given the copy of the node in the result.
                CleanNotValidNode(resultParent, resultTree);
                return null;
            }

            return resultParent;
        }

        /// <summary>
        /// The source is looked up under the mount id of the destination, because
        /// FillReferencesCaches keys moves by mount. It is then added with its ancestors; a null
        /// from AddNodeToResult means false.
        /// </summary>
        static bool TryAddMovedSource<T>(
            T mvDst, string requestedCmPath, IList<string> cmPaths,
            bool bRecursive, bool bIgnoreErrors, List<ItemError> ignoredErrors,
            IEqualityComparer<string> pathComparer, StringComparison pathComparison,
            MovedReferenceCache<T> chgMovedReferenceCache, ParentNodeCache<T> chgParentNodeCache,
            T resultTree)
            where T : WorkspaceTreeChangedNode, new()
        {
            MountPointId mountId = GetNodeMountPointId.GetMountPointId(mvDst, chgParentNodeCache);
            if (!chgMovedReferenceCache.TryGetSource(mountId, mvDst, out T movedSrc))
            {
                HandleError(
                    requestedCmPath,
                    new ArgumentNullException("Moved source"),
                    bIgnoreErrors, ignoredErrors);
                return false;
            }

            return AddNodeToResult(
                movedSrc, requestedCmPath, cmPaths,
                bRecursive, bIgnoreErrors, ignoredErrors,
                pathComparer, pathComparison,
                chgMovedReferenceCache, chgParentNodeCache,
                resultTree) != null;
        }

        /// <summary>
        /// AddChildWithoutChecks does no duplicate check, so each caller first looks for an
        /// existing equal child with GetChildByEquality.
        /// </summary>
        static T AddResultChild<T>(T resultParent, T changedNode)
            where T : ChangedNode, new()
        {
            T resultNode = CloneTree.ShallowCloneNode(changedNode);

            resultParent.AddChildWithoutChecks(resultNode);
            return resultNode;
        }

        /// <summary>
        /// Decides whether a changed ancestor may be copied into the result on its own, so that its
        /// child can be reached. Unchanged, replace-copied and moved-source ancestors, and anything
        /// under a deleted result parent, are allowed. Deleted and moved-destination ancestors must
        /// themselves be requested.
        /// </summary>
        static bool CheckCanChildBeAdded<T>(
            T chgNode, T resultParent, string requestedCmPath, IList<string> cmPaths,
            bool bRecursive, bool bIgnoreErrors, List<ItemError> ignoredErrors,
            IEqualityComparer<string> pathComparer, StringComparison pathComparison,
            MovedReferenceCache<T> chgMovedReferenceCache, ParentNodeCache<T> chgParentNodeCache)
            where T : WorkspaceTreeChangedNode
        {
            if (resultParent.Deleted)
                return true;

            if (chgNode.Normal ||
                chgNode.ReplaceCopied ||
                chgNode.MovedSrc)
                return true;

            if (chgNode.Deleted)
            {
                string nodeCmPath = GetNodePath.GetFullCmPath(chgNode, chgParentNodeCache);
                if (IsPathIncluded(
                        nodeCmPath, cmPaths, bRecursive, pathComparer, pathComparison))
                    return true;

                HandleChangeMustBeSelectedError(
                    requestedCmPath, nodeCmPath, bIgnoreErrors, ignoredErrors);
                return false;
            }

            if (chgNode.MovedDst)
            {
                string nodeCmPath = GetNodePath.GetFullCmPath(chgNode, chgParentNodeCache);
                if (IsPathIncluded(
                        nodeCmPath, cmPaths, bRecursive, pathComparer, pathComparison))
                    return true;

                HandleChangeMustBeSelectedError(
                    requestedCmPath, nodeCmPath, bIgnoreErrors, ignoredErrors);
                return false;
            }

            // Under an added or copied result parent, nothing further is checked. A node that is
            // neither added nor copied needs nothing either.
            if (resultParent.Added || resultParent.SimpleCopied)
                return true;

            if (!chgNode.Added && !chgNode.SimpleCopied)
                return true;

            // Only the root has no cached parent, and it is accepted.
            if (!chgParentNodeCache.TryGetParent(chgNode, out T chgParent))
                return true;

            // An added or copied node that replaces a deleted sibling of the same name needs that
            // deletion requested, unless the deletion is already in the result. For example, with
            // "/a" deleted and a new "/a" added, a recursive request for "/a/f" alone is refused,
            // because "/a" is not inside "/a/f".
            if (FindChangedNode.GetRawChildByNameAndStatus(
                    chgParent, chgNode.Name.AsSpan(), TreeNodeStatus.Deleted, pathComparison) != null &&
                FindChangedNode.GetRawChildByNameAndStatus(
                    resultParent, chgNode.Name.AsSpan(), TreeNodeStatus.Deleted, pathComparison) == null)
            {
                string nodeCmPath = GetNodePath.GetFullCmPath(chgNode, chgParentNodeCache);
                if (IsPathIncluded(
                        nodeCmPath, cmPaths, bRecursive, pathComparer, pathComparison))
                    return true;

                HandleChangeMustBeSelectedError(
                    requestedCmPath, nodeCmPath, bIgnoreErrors, ignoredErrors);
                return false;
            }

            // Likewise, a same-named sibling that was moved away must have its destination
            // requested, unless that moved source is already in the result.
            T chgMvSrcSibling = FindChangedNode.GetRawChildByNameAndStatus(
                chgParent, chgNode.Name.AsSpan(), TreeNodeStatus.MovedSrc, pathComparison);

            if (chgMvSrcSibling == null)
                return true;

            if (FindChangedNode.GetRawChildByNameAndStatus(
                    resultParent, chgNode.Name.AsSpan(), TreeNodeStatus.MovedSrc, pathComparison) != null)
            {
                return true;
            }

            MountPointId mountId = GetNodeMountPointId.GetMountPointId(chgMvSrcSibling, chgParentNodeCache);
            if (!chgMovedReferenceCache.TryGetDestination(mountId, chgMvSrcSibling, out T movedDestination))
            {
                HandleError(
                    GetNodePath.GetFullCmPath(chgMvSrcSibling, chgParentNodeCache),
                    new ArgumentNullException("Moved destination"),
                    bIgnoreErrors, ignoredErrors);
                return false;
            }

            string movedDestinationCmPath = GetNodePath.GetFullCmPath(movedDestination, chgParentNodeCache);
            if (IsPathIncluded(
                    movedDestinationCmPath, cmPaths, bRecursive, pathComparer, pathComparison))
                return true;

            HandleDestinationMustBeCheckedIn(
                requestedCmPath, movedDestinationCmPath, bIgnoreErrors, ignoredErrors);
            return false;
        }

        /// <summary>
        /// Removes a result node that is unchanged, childless and not an fs-protection replacement.
        /// It then climbs and removes each ancestor left in that state, stopping at the first one
        /// that is changed or still has children. For example, with "/a/b" both unchanged and "b"
        /// childless, "b" goes, then "a" goes. The parent cache is rebuilt from the result tree
        /// because result nodes are clones that the changed-tree cache does not know.
        /// </summary>
        static void CleanNotValidNode<T>(T node, T tree) where T : WorkspaceTreeChangedNode
        {
            if (!node.Normal || node.HasChildren || node.IsReplacedFsProtection)
                return;

            ParentNodeCache<T> cache = ParentNodeCache<T>.BuildFromTree(tree);
            while (cache.TryGetParent(node, out T parent))
            {
                if (!node.Normal || node.HasChildren || node.IsReplacedFsProtection)
                    return;

                parent.RemoveChild(node);
                node = parent;
            }
        }

        static void HandleDestinationMustBeCheckedIn(
            string requestedCmPath,
            string nodePath,
            bool bIgnoreErrors,
            List<ItemError> ignoredErrors)
        {
            HandleError(
                requestedCmPath,
                new CmException("DESTINATION_MUST_BE_CHECKEDIN", requestedCmPath, nodePath),
                bIgnoreErrors, ignoredErrors);
        }

        static void HandleChangeMustBeSelectedError(
            string requestedCmPath,
            string nodePath,
            bool bIgnoreErrors,
            List<ItemError> ignoredErrors)
        {
            HandleError(
                requestedCmPath,
                new CmException("CHANGE_MUST_BE_SELECTED", requestedCmPath, nodePath),
                bIgnoreErrors, ignoredErrors);
        }

        static void HandleNotChangeError(
            string cmPath, bool bIgnoreErrors, List<ItemError> ignoredErrors)
        {
            HandleError(
                cmPath, BuildNotChangeError(cmPath),
                bIgnoreErrors, ignoredErrors);
        }

        /// <summary>
        /// Logs every error. When errors are not ignored it throws, which ends the whole ForCmPaths
        /// call at the first error. Otherwise it records the path with the exception and lets
        /// processing go on.
        /// </summary>
        static void HandleError(
            string cmPath, Exception ex, bool bIgnoreErrors, List<ItemError> ignoredErrors)
        {
            mLog.ErrorFormat("Change for '{0}' cannot be processed due to error: {1}", cmPath, ex.Message);

            if (!bIgnoreErrors)
                throw ex;

            ignoredErrors.Add(new ItemError(cmPath, ex));
        }

        static CmException BuildNotChangeError(string cmPath)
        {
            return new CmException("NOT_CHANGED_IN_CURRENT_WORKSPACE", cmPath);
        }

        /// <summary>
        /// For each path, it removes the later entries contained in it. Scanning j backwards keeps
        /// RemoveAt from shifting entries that are not yet compared. A single path needs no
        /// filtering.
        /// </summary>
        static void FilterUnneededPaths(
            List<string> sortedCmPaths,
            IEqualityComparer<string> pathComparer,
            StringComparison pathComparison)
        {
            if (sortedCmPaths.Count == 1)
                return;

            for (int i = 0; i < sortedCmPaths.Count - 1; i++)
            {
                string basePath = sortedCmPaths[i];

                for (int j = sortedCmPaths.Count - 1; j > i; j--)
                {
                    if (IsContainedOn(sortedCmPaths[j], basePath, pathComparer, pathComparison))
                        sortedCmPaths.RemoveAt(j);
                }
            }
        }

        /// <summary>
        /// When recursive, cmPath counts as included if it lies inside any requested path.
        /// Otherwise it must equal one under pathComparer.
        /// </summary>
        static bool IsPathIncluded(
            string cmPath,
            IList<string> cmPaths,
            bool bRecursive,
            IEqualityComparer<string> pathComparer,
            StringComparison pathComparison)
        {
            foreach (string cmPathToSearch in cmPaths)
            {
                if (bRecursive)
                {
                    if (IsContainedOn(
                            cmPath, cmPathToSearch, pathComparer, pathComparison))
                        return true;
                }
                else
                {
                    if (pathComparer.Equals(cmPath, cmPathToSearch))
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Compares on whole path segments, so "/ab" is not inside "/a" but "/a/b" is, and every
        /// path is inside "/".
        /// </summary>
        static bool IsContainedOn(
            string path, string basePath,
            IEqualityComparer<string> pathComparer,
            StringComparison pathComparison)
        {
            if (path.Length == basePath.Length)
                return pathComparer.Equals(path, basePath);

            // StartsWith fails first when path is shorter than basePath, so the index is always in
            // range.
            return path.StartsWith(basePath, pathComparison) &&
                (basePath == "/" || path[basePath.Length] == '/');
        }

        static readonly ILog mLog = LogManager.GetLogger("BuildChangesTreeForPath");
    }
}
