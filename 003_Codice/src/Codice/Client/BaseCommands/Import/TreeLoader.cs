/*
 * Loads full changeset trees from the server and caches them by changeset, reusing subtrees across
 * cached trees. LoadTree returns a cached tree, or fetches, caches and returns one, and gives null
 * on failure. GetWorkingTree fetches without caching and lets errors propagate. SaveTree runs each
 * stored tree through SetLoadedNodeReferences, which keys folders by revision id so that a folder
 * revision seen before takes its children from the earlier copy. TreeFastImportNode exposes
 * TreeNode's protected child helpers.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Tree;

namespace Codice.Client.BaseCommands.Import
{
    public class TreeLoader : ITreeLoader
    {
        public interface IPlasticOperations
        {
            TreeNode GetChangesetTree(long csetId, string cmPath, TreeOptions options);
        }

        internal TreeLoader(IPlasticOperations plasticOperations)
        {
            mPlasticOperations = plasticOperations;
            mSubtreeCache = new Dictionary<long, TreeNode>();
            mTreeCache = new Dictionary<long, TreeNode>();
        }

        public TreeNode LoadTree(long csId)
        {
            TreeNode tree;

            if (mTreeCache.TryGetValue(csId, out tree))
                return tree;

            try
            {
                tree = LoadTreeFromServer(csId);
                SaveTree(tree);
                return tree;
            }
            catch (Exception)
            {
                mLog.ErrorFormat("Error retrieving tree for cs:{0}", csId);
                return null;
            }
        }

        internal TreeNode GetWorkingTree(long csId)
        {
            TreeNode result;

            if (mTreeCache.TryGetValue(csId, out result))
                return result;

            return LoadTreeFromServer(csId);
        }

        /// <summary>
        /// Once 2000 trees are cached, the next save clears both caches before storing, so the
        /// cache starts over with one tree. The key is the root's changeset.
        /// </summary>
        internal void SaveTree(TreeNode tree)
        {
            if (mTreeCache.Count >= MAX_QUEUED_TREES)
            {
                mTreeCache.Clear();
                mSubtreeCache.Clear();
            }

            SetLoadedNodeReferences(tree);

            mTreeCache[tree.RevInfo.Changeset] = tree;
        }

        TreeNode LoadTreeFromServer(long csId)
        {
            int initialTick = Environment.TickCount;
            try
            {
                // Asks for a recursive, unpruned tree from the root path. Errors are logged and
                // rethrown, and the elapsed time is logged either way.
                TreeOptions treeOptions = TreeOptions.Recursive | TreeOptions.DontAllowPrune;

                return mPlasticOperations.GetChangesetTree(csId, CmPath.CmPathSeparator, treeOptions);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Error retrieving tree for cs:{0}. {1}", csId, ex.Message);
                throw;
            }
            finally
            {
                int elapsed = Environment.TickCount - initialTick;
                mLog.DebugFormat("Retrieved cset:{0} in {1}ms", csId, elapsed);
            }
        }

        /// <summary>
        /// On a revision-id hit, the node's children are set from the cached node with the clone
        /// flag off and the walk stops there. Otherwise the node is cached and only its folder
        /// children are visited. Childless nodes are never cached.
        /// </summary>
        void SetLoadedNodeReferences(TreeNode tree)
        {
            if (!tree.HasChildren)
                return;

            TreeNode cachedNode = null;

            if (mSubtreeCache.TryGetValue(tree.RevInfo.Id, out cachedNode))
            {
                TreeFastImportNode.SetChildren(tree, cachedNode, false);
                return;
            }

            mSubtreeCache[tree.RevInfo.Id] = tree;

            // Recurse only if not in the cache yet
            foreach (TreeNode node in tree.Children)
            {
                // Optimization: Only recurse for folders
                if (!node.IsDirectory())
                    continue;

                SetLoadedNodeReferences(node);
            }
        }

        readonly Dictionary<long, TreeNode> mTreeCache;
        readonly Dictionary<long, TreeNode> mSubtreeCache;
        readonly IPlasticOperations mPlasticOperations;

        const int MAX_QUEUED_TREES = 2000;

        static readonly Codice.LogWrapper.ILog mLog = Codice.LogWrapper.LogManager.GetLogger("import");
    }

    /// <summary>
    /// Its private constructor keeps it from being created; it only gives this code access to
    /// TreeNode's protected static child helpers.
    /// </summary>
    internal class TreeFastImportNode : TreeNode
    {
        private TreeFastImportNode(string name, RevisionInfo revInfo)
            : base(name, revInfo)
        {
        }

        internal static void SetChildren(
            TreeNode instance, TreeNode node, bool bCloneList)
        {
            TreeNode.ProtectedSetChildren(instance, node, bCloneList);
        }

        public static void ReplaceChildByItemId(TreeNode instance, TreeNode newNode, object itemId)
        {
            TreeNode.ProtectedReplaceChildByItemId(instance, newNode, itemId);
        }
    }
}
