/*
 * Finds the changed-tree nodes whose item ids match check-in exceptions and resolves their client
 * paths. The exceptions are first indexed by item id. The tree is then walked depth-first, adding
 * each node whose id is in the index, so the result is in pre-order.
 */
using System.Collections.Generic;

using Codice.Client.Commands.Tree;
using Codice.CM.Common.Tree;

namespace Codice.Client.BaseCommands.CheckIn
{
    internal class SameDataNodesExtractor
    {
        internal SameDataNodesExtractor(
            ICheckinChangedPathResolver chgPathResolver)
        {
            mChgPathResolver = chgPathResolver;
        }

        internal List<TreeChangedNode> GetSameDataNodes(
            TreeChangedNode changedTree, CheckinException[] exceptions)
        {
            List<TreeChangedNode> result = new List<TreeChangedNode>();

            Dictionary<object, CheckinException> checkinExceptionsByItem =
                GetCheckinExceptionsByItem(exceptions);

            FillSameDataNodes(changedTree, checkinExceptionsByItem, result);

            return result;
        }

        /// <summary>
        /// Paths come out in the same order as the given nodes.
        /// </summary>
        internal IList<string> GetSameDataPaths(
            IList<TreeChangedNode> sameDataNodes)
        {
            IList<string> result = new List<string>();

            foreach (TreeChangedNode node in sameDataNodes)
            {
                string path = mChgPathResolver.GetClientPath(node);
                result.Add(path);
            }

            return result;
        }

        Dictionary<object, CheckinException> GetCheckinExceptionsByItem(
            CheckinException[] exceptions)
        {
            // A later exception for the same item id overwrites an earlier one. A null array gives
            // an empty index.
            Dictionary<object, CheckinException> result =
                new Dictionary<object, CheckinException>();

            if (exceptions == null)
                return result;

            foreach (CheckinException exception in exceptions)
            {
                result[exception.ItemId] = exception;
            }

            return result;
        }

        void FillSameDataNodes(
            TreeChangedNode node,
            Dictionary<object, CheckinException> exByItem,
            List<TreeChangedNode> sameDataNodes)
        {
            if (node == null)
                return;

            // A matched node is added and its children are still visited, so a directory and its
            // descendants can both appear.
            if (exByItem.ContainsKey(node.ItemId))
            {
                sameDataNodes.Add(node);
            }

            if (!node.HasChildren)
                return;

            foreach (TreeChangedNode child in node.Children)
                FillSameDataNodes(child, exByItem, sameDataNodes);
        }

        readonly ICheckinChangedPathResolver mChgPathResolver;
    }
}
