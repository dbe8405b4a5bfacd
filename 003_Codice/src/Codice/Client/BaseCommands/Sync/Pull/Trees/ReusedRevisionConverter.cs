/*
 * Walks the change tree breadth-first and resolves each added node whose checkin data reuses an
 * existing Plastic revision. If that revision's item is already loaded, the node becomes a normal
 * add, and its path is mapped to the reused revision id in the returned dictionary. Otherwise the
 * node becomes a copy of the revision, which also records the item as loaded. In breadth-first
 * order the first node reusing an item is copied and later ones become plain adds. A null tree
 * yields null.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.Client.Commands.Tree;

using PlasticTreeNode = Codice.CM.Common.Tree.TreeNode;

namespace Codice.Client.BaseCommands.Sync.Pull.Trees
{
    internal static class ReusedRevisionConverter
    {
        internal static Dictionary<string, long> ConvertAddedReusedRevisions(
            TreeChangedNode chgTree,
            PlasticNodeConverter nodeConverter,
            PlasticLoadedItemsChecker loadedItemsChecker)
        {
            if (chgTree == null)
                return null;

            Dictionary<string, long> mergeBases = new Dictionary<string, long>();

            Queue<TreeChangedNode> pendingNodes = new Queue<TreeChangedNode>();
            pendingNodes.Enqueue(chgTree);

            while (pendingNodes.Count > 0)
            {
                TreeChangedNode node = pendingNodes.Dequeue();

                // Children are enqueued before filtering, so the descendants of non-added nodes
                // are still visited.
                if(node.HasChildren)
                {
                    foreach (TreeChangedNode child in node.Children)
                        pendingNodes.Enqueue(child);
                }

                if(!node.Added)
                    continue;

                if(!(node.CheckinData is GitPullerReusedRevisionCheckinData))
                    continue;

                GitPullerReusedRevisionCheckinData checkinData = 
                    (GitPullerReusedRevisionCheckinData)node.CheckinData;

                if (loadedItemsChecker.IsItemAlreadyLoaded(checkinData.ReusedRevision))
                {
                    // The path is the key, and Dictionary.Add throws if the same path is added
                    // twice.
                    mergeBases.Add(node.GetCmPath(), checkinData.ReusedRevision.Id);
                    nodeConverter.ConvertReusedRevisionAddedToNormalAdd(node);
                    continue;
                }

                nodeConverter.ConvertReusedRevisionAddedToCopied(node);
            }

            return mergeBases;
        }
    }
}
