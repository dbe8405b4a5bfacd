/*
 * Rewrites change nodes into other change kinds through GitChgNodeBuilder: moved, copied,
 * replaced, or back to normal. It keeps the data hanging off those nodes in step. The result tree
 * node mapped to a change node receives its new revision info. When the builder returns a new
 * change node, the shared maps from change node to result node and to git revision are re-keyed.
 * These dictionaries are the caller's own instances and are modified in place. Some conversions
 * also record the new revision's item as loaded. Any conversion that reads the result tree needs
 * the change node to be in the result map, or GetResultNode throws.
 */
using System.Collections.Generic;

using Codice.Client.Commands.Tree;

using PlasticTreeNode = Codice.CM.Common.Tree.TreeNode;
using PlasticXlink = Codice.CM.Common.Tree.Xlink;
using PlasticXlinkTreeNode = Codice.CM.Common.Tree.XlinkTreeNode;

namespace Codice.Client.BaseCommands.Sync.Pull.Trees
{
    public class PlasticNodeConverter
    {
        public PlasticNodeConverter(
            Dictionary<TreeChangedNode, PlasticTreeNode> resultNodeByChgNode,
            Dictionary<TreeChangedNode, string> gitRevisionByChgNode,
            GitChgNodeBuilder chgNodeBuilder,
            GitSameRevisionChecker sameRevisionChecker,
            PlasticLoadedItemsChecker loadedItemsChecker)
        {
            mResultNodeByChgNode = resultNodeByChgNode;
            mGitRevisionByChgNode = gitRevisionByChgNode;
            mChgNodeBuilder = chgNodeBuilder;
            mSameRevisionChecker = sameRevisionChecker;
            mLoadedItemsChecker = loadedItemsChecker;
        }

        internal TreeChangedNode ConvertDeletedPlusCopiedToMoved(
            TreeChangedNode deleted,
            TreeChangedNode copied)
        {
            // The result node must be fetched before UpdateCaches, which removes the copied node's
            // key from the map.
            PlasticTreeNode resultCopied = GetResultNode(copied);

            TreeChangedNode movedDst = mChgNodeBuilder.ConvertDeletedPlusCopiedToMoved(
                deleted, copied);

            resultCopied.UpdateRevisionInfo(movedDst.RevInfo);

            UpdateCaches(deleted, copied, movedDst);

            return movedDst;
        }

        internal TreeChangedNode ConvertDeletedPlusAddedToMoved(
            TreeChangedNode deleted,
            TreeChangedNode added)
        {
            PlasticTreeNode resultCopied = GetResultNode(added);

            // Whether content changed is computed before the caches change, because it reads the
            // git revision still keyed by the added node.
            TreeChangedNode movedDst = mChgNodeBuilder.ConvertDeletedPlusAddedToMoved(
                deleted, added, IsFileContentChanged(deleted, added));

            resultCopied.UpdateRevisionInfo(movedDst.RevInfo);

            mLoadedItemsChecker.AddLoadedItem(movedDst.RevInfo);

            UpdateCaches(deleted, added, movedDst);

            return movedDst;
        }

        internal void ConvertMovedToNormal(TreeChangedNode mvDst)
        {
            TreeChangedNode nrmMov = mChgNodeBuilder.ConvertMovedToNormal(mvDst);

            // The node returned by GetMoveReference is dropped from both maps, and the entries of
            // the moved destination move to the new normal node.
            UpdateCaches((TreeChangedNode)mvDst.GetMoveReference(), mvDst, nrmMov);
        }

        internal void ConvertReusedRevisionAddedToNormalAdd(
            Codice.Client.Commands.Tree.TreeChangedNode chgNode)
        {
            // Only the change node is rewritten; no result node or loaded item is updated here.
            mChgNodeBuilder.ConvertReusedRevisionAddedToNormalAdd(chgNode);
        }

        internal void ConvertReusedRevisionAddedToCopied(
            Codice.Client.Commands.Tree.TreeChangedNode chgNode)
        {
            PlasticTreeNode resultAdded = GetResultNode(chgNode);

            mChgNodeBuilder.ConvertReusedRevisionAddedToCopied(chgNode);

            resultAdded.UpdateRevisionInfo(chgNode.RevInfo);

            mLoadedItemsChecker.AddLoadedItem(chgNode.RevInfo);
        }

        internal void ConvertAddedToCopied(
            TreeChangedNode added,
            string gitAddedRevision,
            Codice.CM.Common.RevisionInfo copiedRevision)
        {
            PlasticTreeNode resultAdded = GetResultNode(added);

            // Directories never count as modified. A file is modified unless its git revision
            // matches the copied revision, so a missing git revision also means modified.
            bool bHasModifications =
                !added.IsDirectory() && !mSameRevisionChecker.IsSameRevision(gitAddedRevision, copiedRevision);

            mChgNodeBuilder.ConvertAddedToCopied(added, copiedRevision, bHasModifications);

            resultAdded.UpdateRevisionInfo(added.RevInfo);
        }

        internal void ConvertAddedXlinkToCopiedXlink(
            TreeChangedNode addedXlink,
            PlasticXlink copiedXlink)
        {
            // An added xlink must map to an xlink node in the result tree, otherwise
            // NotSupportedException is thrown.
            PlasticXlinkTreeNode resultAdded = GetResultNode(addedXlink) as PlasticXlinkTreeNode;
            if (resultAdded == null)
            {
                throw new System.NotSupportedException(
                    string.Format("Result node for added xlink {0} is not an xlink.",
                        addedXlink.GetCmPath()));
            }

            mChgNodeBuilder.ConvertAddedXlinkToCopiedXlink(addedXlink, copiedXlink);

            resultAdded.UpdateXlink(addedXlink.Xlink);
        }

        internal void ConvertChangedToReplaced(
            TreeChangedNode changed,
            Codice.CM.Common.RevisionInfo copiedRevision)
        {
            PlasticTreeNode resultChange = GetResultNode(changed);

            mChgNodeBuilder.ConvertChangedToReplaced(changed, copiedRevision);

            resultChange.UpdateRevisionInfo(changed.RevInfo);
        }

        /// <summary>
        /// Drops the removed node from both maps and moves oldChg's entries to newChg. Example: git
        /// map {d:"r1", a:"r2"}, UpdateCaches(d, a, m) gives {m:"r2"}. A missing result entry for
        /// oldChg only skips the result map.
        /// </summary>
        void UpdateCaches(TreeChangedNode removed, TreeChangedNode oldChg, TreeChangedNode newChg)
        {
            mGitRevisionByChgNode.Remove(removed);
            mResultNodeByChgNode.Remove(removed);

            string gitRev;
            if (mGitRevisionByChgNode.TryGetValue(oldChg, out gitRev))
            {
                mGitRevisionByChgNode.Remove(oldChg);
                mGitRevisionByChgNode[newChg] = gitRev;
            }

            PlasticTreeNode resultNode;
            if (!mResultNodeByChgNode.TryGetValue(oldChg, out resultNode))
                return;

            mResultNodeByChgNode.Remove(oldChg);
            mResultNodeByChgNode[newChg] = resultNode;
        }

        PlasticTreeNode GetResultNode(TreeChangedNode chg)
        {
            PlasticTreeNode result;
            if (!mResultNodeByChgNode.TryGetValue(chg, out result))
            {
                throw new System.Exception(string.Format(
                    "{0} not found on result tree.",
                    chg.GetCmPath()));
            }

            return result;
        }

        bool IsFileContentChanged(TreeChangedNode deleted, TreeChangedNode added)
        {
            if (added.IsDirectory())
                return false;

            string gitAddedRev;
            // Without a known git revision for the added node, content is assumed to have changed.
            if (!mGitRevisionByChgNode.TryGetValue(added, out gitAddedRev))
                return true;

            return !mSameRevisionChecker.IsSameRevision(gitAddedRev, deleted.RevInfo);
        }

        readonly Dictionary<TreeChangedNode, PlasticTreeNode> mResultNodeByChgNode;
        readonly Dictionary<TreeChangedNode, string> mGitRevisionByChgNode;

        readonly GitChgNodeBuilder mChgNodeBuilder;
        readonly GitSameRevisionChecker mSameRevisionChecker;
        readonly PlasticLoadedItemsChecker mLoadedItemsChecker;
    }
}
