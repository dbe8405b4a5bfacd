/*
 * Undoes a recorded change on a workspace tree under its locks. UncoTreeOperations gives read
 * access to the internal changes tree and workspace nodes only while a reader lock is held, while
 * UndoChanged takes the writer lock itself, collects the node's parent chain and passes it to
 * UndoChangedNode.Undo with a set of adapters. Each adapter wraps the same WorkspaceTree and
 * forwards one kind of update, so Undo changes workspace nodes while the writer lock is held. When
 * the undo leaves the changes root with no checkout and no children, the whole changes tree is
 * cleaned.
 */
using Codice.Client.Commands.Tree;
using Codice.Client.Commands.WkTree;
using Codice.Client.Commands.Xlinks;

using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Common.UndoCheckOut;

using Codice.Client.Common;
using Codice.Client.Common.Tree;

using Codice.CM.WorkspaceServer.Tree.Changes;

namespace Codice.CM.WorkspaceServer.Tree
{
    public class UncoTreeOperations : IUncoTreeOperations
    {
        readonly string mWkPath;

        readonly WorkspaceTree mWkTree;

        /// <summary>
        /// The adapters are built once over the same tree and reused for every undo.
        /// </summary>
        readonly IGetWorkspaceXlink mGetWorkspaceXlink;
        readonly IUpdateWorkspaceNodeRevisionAndFsProtection mUpdateWorkspaceCoNode;
        readonly IUpdateWorkspaceXlink mUpdateWorkspaceXlink;
        readonly IRemoveWorkspaceNode mRemoveWorkspaceNode;
        readonly IMoveWorkspaceNode mMoveWorkspaceNode;

        UncoTreeOperations(
            string wkPath,
            WorkspaceTree wkTree,
            IWorkspaceRevisionInfoCache wkRevInfoCache)
        {
            mWkPath = wkPath;
            mWkTree = wkTree;

            mGetWorkspaceXlink = new UnsafeGetWorkspaceXlink(wkTree);
            mUpdateWorkspaceCoNode = new UnsafeUpdateWorkspaceNodeRevisionAndFsProtection(
                wkTree, wkRevInfoCache);
            mUpdateWorkspaceXlink = new UnsafeUpdateWorkspaceXlink(wkTree);
            mRemoveWorkspaceNode = new RemoveWorkspaceNode(wkTree);
            mMoveWorkspaceNode = new UnsafeMoveWorkspaceNode(wkTree);
        }

        /// <summary>
        /// Takes the cached tree for the workspace and the shared revision info cache.
        /// </summary>
        public static UncoTreeOperations Build(WorkspaceInfo wkInfo)
        {
            return new UncoTreeOperations(
                wkInfo.ClientPath,
                WorkspaceTreeCache.GetWorkspaceTree(wkInfo),
                TreeRevisionInfoCacheFactory.Get());
        }

        public void AcquireWkReaderLock()
        {
            mWkTree.AcquireReaderLock();
        }

        public void RelaseWkReaderLock()
        {
            mWkTree.ReleaseReaderLock();
        }

        public TreeChangedNode GetInternalChgRoot()
        {
            // Callers must hold the reader lock taken through AcquireWkReaderLock.
            CmAssert.AssertTrue(mWkTree.IsReaderLockHeld);

            return mWkTree.UnsafeGetInternalChangesTree(false);
        }

        public WorkspaceTreeNode GetInternalWorkspaceNodeFromCmPath(string cmPath)
        {
            CmAssert.AssertTrue(mWkTree.IsReaderLockHeld);

            return mWkTree.UnsafeGetInternalNodeFromCmPath(cmPath);
        }

        public void UndoChanged(TreeChangedNode internalChgNode)
        {
            // Null and move-source nodes are ignored.
            if (internalChgNode == null || internalChgNode.MovedSrc)
                return;

            WorkspaceTree.WriterLockInfo wkLockInfo = mWkTree.AcquireWriterLock();
            try
            {
                TreeChangedNode internalChgRoot = mWkTree.UnsafeGetInternalChangesTree(false);

                // Ancestors are recorded before Undo changes the tree; for a move destination the
                // ancestors of its source are added too, so both ends can be found.
                ParentNodeCache<TreeChangedNode> parentNodeCache =
                    BuildParentNodeCacheFromNode(internalChgNode);

                if (internalChgNode.MovedDst)
                {
                    TreeChangedNode srcMovedNode = (TreeChangedNode)internalChgNode.GetMoveReference();
                    if (srcMovedNode != null)
                        AddNodeParentToCache(srcMovedNode, parentNodeCache);
                }

                UndoChangedNode.Undo<TreeChangedNode>(
                    internalChgNode, internalChgRoot, mWkPath, parentNodeCache,
                    mGetWorkspaceXlink,
                    mUpdateWorkspaceCoNode, mUpdateWorkspaceXlink,
                    mRemoveWorkspaceNode, mMoveWorkspaceNode);

                // A root with no checkout and no children holds no changes, so the tree is
                // cleaned; the finally block releases the writer lock even if Undo throws.
                if (internalChgRoot == null ||
                    internalChgRoot.CheckedOut ||
                    internalChgRoot.HasChildren)
                    return;

                mWkTree.UnsafeCleanInternalChangesTree();
            }
            finally
            {
                mWkTree.ReleaseWriterLock(ref wkLockInfo);
            }
        }

        static ParentNodeCache<TreeChangedNode> BuildParentNodeCacheFromNode(TreeChangedNode node)
        {
            ParentNodeCache<TreeChangedNode> result = new ParentNodeCache<TreeChangedNode>();
            AddNodeParentToCache(node, result);
            return result;
        }

        /// <summary>
        /// Climbs to the root pairing each node with its parent: for c under b under root r it
        /// stores c with b, then b with r, and stops at r.
        /// </summary>
        static void AddNodeParentToCache(TreeChangedNode node, ParentNodeCache<TreeChangedNode> parentNodeCache)
        {
            while (node.Parent != null)
            {
                parentNodeCache.SetNodeParent(node, node.Parent);
                node = node.Parent;
            }
        }
    }

    public sealed class UnsafeGetWorkspaceXlink : IGetWorkspaceXlink
    {
        readonly WorkspaceTree mUnsafeWkTree;

        public UnsafeGetWorkspaceXlink(WorkspaceTree unsafeWkTree)
        {
            mUnsafeWkTree = unsafeWkTree;
        }

        /// <summary>
        /// Gives null when the path has no node or its node is not an xlink node.
        /// </summary>
        Xlink IGetWorkspaceXlink.ForCmPath(string cmPath)
        {
            XlinkWorkspaceTreeNode wkNode = mUnsafeWkTree.UnsafeGetInternalNodeFromCmPath(cmPath) as XlinkWorkspaceTreeNode;
            return wkNode == null ? null : wkNode.Xlink;
        }
    }

    internal sealed class UnsafeMoveWorkspaceNode : IMoveWorkspaceNode
    {
        readonly WorkspaceTree mUnsafeWkTree;

        public UnsafeMoveWorkspaceNode(WorkspaceTree unsafeWkTree)
        {
            mUnsafeWkTree = unsafeWkTree;
        }

        void IMoveWorkspaceNode.Move(string cmSrcPath, string cmDstPath)
        {
            mUnsafeWkTree.Move(cmSrcPath, cmDstPath);
        }
    }

    public sealed class UnsafeUpdateWorkspaceNodeRevisionAndFsProtection
        : IUpdateWorkspaceNodeRevisionAndFsProtection
    {
        readonly WorkspaceTree mUnsafeWkTree;
        readonly IWorkspaceRevisionInfoCache mWkRevInfoCache;

        public UnsafeUpdateWorkspaceNodeRevisionAndFsProtection(
            WorkspaceTree unsafeWkTree,
            IWorkspaceRevisionInfoCache wkRevInfoCache)
        {
            mUnsafeWkTree = unsafeWkTree;
            mWkRevInfoCache = wkRevInfoCache;
        }

        /// <summary>
        /// The revision is added to the cache under the node's repository spec, and the value the
        /// cache returns is stored on the node with the protection.
        /// </summary>
        void IUpdateWorkspaceNodeRevisionAndFsProtection.Update(
            string cmPath, RevisionInfo revInfo, int fsProtection)
        {
            WorkspaceTreeNode wkNode = mUnsafeWkTree.UnsafeGetInternalNodeFromCmPath(cmPath);
            WorkspaceTreeNode.Update.UpdateRevisionAndFsProt(wkNode,
                mWkRevInfoCache.Add(wkNode.RepSpec, revInfo),
                fsProtection);
        }
    }

    internal sealed class UnsafeUpdateWorkspaceXlink : IUpdateWorkspaceXlink
    {
        readonly WorkspaceTree mUnsafeWkTree;

        public UnsafeUpdateWorkspaceXlink(WorkspaceTree unsafeWkTree)
        {
            mUnsafeWkTree = unsafeWkTree;
        }

        /// <summary>
        /// Non-xlink paths are ignored; the xlink is cast to ClientXlink, so another Xlink type
        /// throws InvalidCastException.
        /// </summary>
        void IUpdateWorkspaceXlink.Update(string cmPath, Xlink xlink)
        {
            XlinkWorkspaceTreeNode wkNode = mUnsafeWkTree.UnsafeGetInternalNodeFromCmPath(cmPath) as XlinkWorkspaceTreeNode;
            if (wkNode == null)
                return;

            XlinkWorkspaceTreeNode.Update.UpdateXlink(wkNode, (ClientXlink)xlink);
        }
    }
}
