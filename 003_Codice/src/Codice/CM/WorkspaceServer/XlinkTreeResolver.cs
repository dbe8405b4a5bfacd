/*
 * Expands the xlinks inside a tree breadth-first. Walk collects the xlink nodes. Each one is
 * resolved through ITreeSolver to a repository and a changeset tree, registered as a mount point,
 * and given the children of that tree. The target tree is then queued so its own xlinks are
 * expanded. Failures are recorded in content.UnresolvedXlinks under the xlink's path instead of
 * being thrown, so one bad xlink does not stop the others. Relative xlinks take their server or
 * repository name from the enclosing mount point. SelectorSolverContent is the shared state that
 * every step reads and adds to.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Codice.Client.Commands;
using Codice.Client.Commands.Xlinks;
using Codice.Client.Common;
using Codice.Client.Common.EventTracking;
using Codice.Client.Common.Servers;
using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Tree;
using Codice.LogWrapper;

namespace Codice.CM.WorkspaceServer
{
    public class XlinkTreeResolver
    {
        /// <summary>
        /// This is the only way the resolver reaches repositories, changesets and trees.
        /// </summary>
        public interface ITreeSolver
        {
            RepositoryInfo GetRepInfo(RepositorySpec repSpec);
            long GetChangesetId(RepositoryInfo repInfo, Guid cset);
            TreeNode GetTree(
                string repMountPath,
                RepositoryInfo repInfo,
                string cmPath,
                long csetId,
                ICloakedRulesLoader cloakedRulesLoader);
            bool CheckChangesetExists(RepositoryInfo repInfo, long csetId);
        }

        /// <summary>
        /// On failure the reason is stored under xlinkCmPath, repInfo is null and the result is
        /// false.
        /// </summary>
        public static bool TryGetXlinkRepository(
            ITreeSolver treeSolver,
            string xlinkCmPath,
            RepositorySpec xlinkRepSpec,
            SelectorSolverContent content,
            out RepositoryInfo repInfo)
        {
            try
            {
                // This stops an xlink whose repository is already mounted at an enclosing path,
                // which would otherwise be expanded again inside itself.
                CheckRepositoryLoadedInsideItself(content, xlinkRepSpec, xlinkCmPath);

                repInfo = treeSolver.GetRepInfo(xlinkRepSpec);
            }
            // 611925: fault tolerance, continue on error
            catch (Exception ex)
            {
                content.UnresolvedXlinks.Add(xlinkCmPath, ex);
                repInfo = null;
                return false;
            }

            // A lookup that returns null without throwing is recorded as REP_NOT_FOUND.
            if (repInfo == null)
            {
                content.UnresolvedXlinks.Add(xlinkCmPath, new CmException(
                    "REP_NOT_FOUND", xlinkRepSpec.ToDisplayString()));
                return false;
            }
            return true;
        }

        public XlinkTreeResolver(ITreeSolver treeSolver)
        {
            mTreeSolver = treeSolver;
        }

        public void ResolveXlinks(
            MountPointId mountId,
            string cmPath,
            SelectorSolverContent content,
            ICloakedRulesLoader cloakedRulesLoader)
        {
            // The queue is first-in, first-out, so all xlinks at one level are resolved before the
            // xlinks inside their targets.
            Queue queue = new Queue();
            queue.Enqueue(new ExpandTree(
                mountId, cmPath, content.Tree));

            while (queue.Count > 0)
            {
                ExpandTree treeToExpand = (ExpandTree)queue.Dequeue();

                List<XlinkTreeNodeWithPath> xlinks =
                    Walk(treeToExpand.CmPath, treeToExpand.Tree);
                Resolve(
                    treeToExpand.MountId,
                    xlinks,
                    content,
                    cloakedRulesLoader,
                    queue);
            }
        }

        internal static void SolveRelative(
            string parentPath,
            Xlink xlink,
            SelectorSolverContent content)
        {
            // When neither flag is set, the xlink keeps its own spec.
            if (!xlink.RelativeServer && !xlink.RelativeRepository)
                return;

            string xlinkSpec = XlinkSpecGenerator.GetSpec(xlink);

            mLog.DebugFormat("Solving relative data for xlink {0}", xlinkSpec);

            RepositorySpec parentRepSpec = GetRepositorySpec(parentPath, content);
            if (parentRepSpec == null)
            {
                mLog.DebugFormat(
                    "Unable to resolve parent repository info for relative xlink: {0}",
                    xlinkSpec);

                return;
            }

            // For example, an xlink to rep "lib" at server "srvA" with RelativeServer set, under a
            // parent mounted from "main" at "srvB", becomes "lib" at "srvB". The xlink passed in
            // is changed in place.
            xlink.RepSpec = RepositorySpec.BuildFromNameAndResolvedServer(
                xlink.RelativeRepository ? parentRepSpec.Name : xlink.RepSpec.Name,
                xlink.RelativeServer ? parentRepSpec.Server : xlink.RepSpec.Server);
        }

        static RepositorySpec GetRepositorySpec(string path, SelectorSolverContent content)
        {
            if (content.MountPoints.Count == 0)
                return null;

            // With a single mount point there is nothing to choose, so its spec is used whatever
            // the path.
            if (content.MountPoints.Count == 1)
                return content.MountPoints[0].RepSpec;

            List<MountPointWithPath> mountPoints = new List<MountPointWithPath>(
                content.MountPoints);
            // The sorted list is scanned in reverse, and the first mount path containing the path
            // is taken as the enclosing mount.
            mountPoints.Sort(new MountPointCmPathComparer(PathHelper.GetPathSorter()));
            mountPoints.Reverse();

            foreach (MountPointWithPath mp in mountPoints)
            {
                if (!WorkspacePath.InCmPath(path, mp.MountPath))
                    continue;

                // If the enclosing mount is itself an unresolved xlink, null is returned and the
                // relative xlink keeps its own spec.
                if (content.UnresolvedXlinks.ContainsKey(mp.MountPath))
                    return null;

                return mp.RepSpec;
            }

            return null;
        }

        /// <summary>
        /// Recursion stops at xlink nodes, whose contents come from their target trees when those
        /// are dequeued. Each xlink is recorded with its parent's path; Resolve appends its name.
        /// </summary>
        List<XlinkTreeNodeWithPath> Walk(string cmPath, TreeNode node)
        {
            List<XlinkTreeNodeWithPath> result = new List<XlinkTreeNodeWithPath>();

            if (node == null || node.Children == null || node.ChildrenCount == 0)
                return result;

            foreach (TreeNode child in node.Children)
            {
                if (XlinkTreeNode.IsXlinkNode(child))
                {
                    result.Add(new XlinkTreeNodeWithPath(
                        cmPath, child as XlinkTreeNode));
                    continue;
                }

                string currentCmPath = WorkspacePath.CombineCmPath(cmPath, child.Name);

                result.AddRange(Walk(currentCmPath, child));
            }

            return result;
        }

        void Resolve(
            MountPointId mountId,
            List<XlinkTreeNodeWithPath> xlinks,
            SelectorSolverContent content,
            ICloakedRulesLoader cloakedRulesLoader,
            Queue q)
        {
            foreach (XlinkTreeNodeWithPath xlinkNode in xlinks)
            {
                // Changes are made on a clone and stored on the node by UpdateXlink, after the
                // mount point for it is added.
                ClientXlink clientXlink = ClientXlink.Clone(xlinkNode.Node.Xlink);

                SolveRelative(xlinkNode.Path, clientXlink, content);

                string fullCmPath = WorkspacePath.CombineCmPath(xlinkNode.Path, clientXlink.Name);

                TreeNode xlinkTargetTree = ResolveXlinkTarget(
                    fullCmPath, clientXlink, content, cloakedRulesLoader);

                MountPointWithPath xlinkMP = new MountPointWithPath(
                    MountPointId.BuildForXlink(clientXlink.GUID, mountId),
                    clientXlink.RepSpec,
                    fullCmPath);

                // The mount point is added even when the target can't be resolved;
                // GetRepositorySpec then checks UnresolvedXlinks for such paths.
                content.MountPoints.Add(xlinkMP);

                xlinkNode.Node.UpdateXlink(clientXlink);

                // An unresolved xlink stays in the tree with no children and is not queued.
                if (xlinkTargetTree == null)
                    continue;

                xlinkNode.Node.RevInfo = xlinkTargetTree.RevInfo;

                // Only the target's children are attached; the xlink node takes the target's
                // RevInfo instead of the target root node.
                CopyChildren(xlinkTargetTree, xlinkNode.Node);

                // The nested mount id is built from the xlink GUID and the parent mount id, so
                // xlinks found inside the target belong to this mount.
                q.Enqueue(new ExpandTree(
                    xlinkMP.Id, fullCmPath, xlinkTargetTree));
            }
        }

        TreeNode ResolveXlinkTarget(
            string xlinkCmPath,
            ClientXlink xlink,
            SelectorSolverContent content,
            ICloakedRulesLoader cloakedRulesLoader)
        {
            RepositoryInfo repInfo;
            if (!TryGetXlinkRepository(mTreeSolver,
                xlinkCmPath, xlink.RepSpec, content, out repInfo))
            {
                return null;
            }

            try
            {
                long csetId = mTreeSolver.GetChangesetId(repInfo, xlink.ChangesetGuid);

                TreeNode tree = mTreeSolver.GetTree(
                    xlinkCmPath, repInfo, xlink.Root, csetId, cloakedRulesLoader);

                if (tree != null)
                {
                    // The changeset id is set on the clone only when a tree was loaded.
                    xlink.ChangesetId = csetId;
                    return tree;
                }

                string csetSpec = string.Format(
                    "{0}@{1}", csetId, repInfo.GetRepSpec().ToDisplayString());

                // A missing tree is recorded as CHANGESET_DOESNTEXIST when the changeset is
                // absent, and otherwise as CSET_TREE_CANNOT_BE_LOADED.
                if (!mTreeSolver.CheckChangesetExists(repInfo, csetId))
                {
                    content.UnresolvedXlinks.Add(
                        xlinkCmPath, new CmException(
                            "CHANGESET_DOESNTEXIST", csetSpec));
                    return null;
                }

                content.UnresolvedXlinks.Add(
                    xlinkCmPath, new CmClientException("CSET_TREE_CANNOT_BE_LOADED", csetSpec));
                return null;
            }
            // 611925: fault tolerance, continue on error
            catch (Exception ex)
            {
                content.UnresolvedXlinks.Add(xlinkCmPath, ex);
                return null;
            }
        }

        static void CheckRepositoryLoadedInsideItself(
            SelectorSolverContent content,
            RepositorySpec repSpec, string xlinkCmPath)
        {
            foreach (MountPointWithPath mountPoint in content.MountPoints)
            {
                // The exception is thrown only for a mount of the same repository whose path is a
                // parent of the xlink path.
                if (!mountPoint.RepSpec.Equals(repSpec))
                    continue;

                if (!PathHelper.IsParentOf(mountPoint.MountPath, xlinkCmPath))
                    continue;

                throw new RepositoryLoadedInsideItselfException(
                    repSpec, xlinkCmPath, mountPoint.MountPath);
            }
        }

        void CopyChildren(TreeNode src, TreeNode dst)
        {
            if (!src.HasChildren)
                return;

            foreach (TreeNode child in src.Children)
            {
                // The same child nodes are added under dst, not copies of them.
                dst.AddChild(child);
            }
        }

        /// <summary>
        /// Pairs an xlink node with the path of the directory that holds it.
        /// </summary>
        class XlinkTreeNodeWithPath
        {
            internal XlinkTreeNodeWithPath(string cmPath, XlinkTreeNode node)
            {
                mNode = node;
                mPath = cmPath;
            }

            internal string Path {get {return mPath;}}
            internal XlinkTreeNode Node {get {return mNode;}}

            string mPath;
            XlinkTreeNode mNode;
        }

        /// <summary>
        /// One queued unit of work: a tree, the path where it is mounted and the mount id its
        /// xlinks belong to.
        /// </summary>
        class ExpandTree
        {
            internal ExpandTree(
                MountPointId mountId, string cmPath, TreeNode tree)
            {
                mMountId = mountId;
                mTree = tree;
                mCmPath = cmPath;
            }

            internal MountPointId MountId {get {return mMountId;}}
            internal TreeNode Tree { get { return mTree; } }
            internal string CmPath { get { return mCmPath; } }

            MountPointId mMountId;
            TreeNode mTree;
            string mCmPath;
        }

        ITreeSolver mTreeSolver;

        static readonly ILog mLog = LogManager.GetLogger("XlinkResolver");
    }
}
