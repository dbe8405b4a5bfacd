/*
 * Orders the ancestry graph of a revision by giving each node a weight, starting at 0 for the
 * given node and growing along ancestor links. GetSortedNodes walks the graph breadth-first. When
 * it meets a node already weighted through a shorter path, GraphBalance raises that node and its
 * weighted ancestors, so a node's weight follows the longest path found from the start. The result
 * is sorted with a WeightComparer that reads the same weights dictionary.
 */
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.Client.BaseCommands.Annotate
{
    public class AnnotateGraph
    {
        public static List<AnnotateNode> GetSortedNodes(AnnotateNode node)
        {
            if (node == null)
                return new List<AnnotateNode>();

            Dictionary<AnnotateNode, int> weights = new Dictionary<AnnotateNode, int>();
            Queue<AnnotateNode> todrill = new Queue<AnnotateNode>();
            var weightComparer = new WeightComparer(weights);

            weights.Add(node, 0);
            todrill.Enqueue(node);

            bool bNeedSorting = false;
            AnnotateNode drillNode;
            while(todrill.Count > 0)
            {
                drillNode = todrill.Dequeue();
                if (drillNode.Ancestors == null)
                    continue;

                if (!weights.TryGetValue(drillNode, out int newWeight))
                    continue;
                
                newWeight++;

                foreach(AnnotateNode ancestor in drillNode.Ancestors)
                {
                    // Example: start H with ancestors A then B, where A also has B as ancestor. B
                    // first gets 1 from H; when A (weight 1) is drilled, B is raised to 2 and its
                    // already weighted ancestors follow.
                    if (weights.ContainsKey(ancestor))
                    {
                        bNeedSorting |= GraphBalance(ancestor, weights, newWeight);
                        continue;
                    }

                    weights.Add(ancestor, newWeight);
                    todrill.Enqueue(ancestor);
                }

                // Once any weight has been raised, the queue is reordered by the updated weights;
                // the flag stays set for the rest of the walk.
                if (bNeedSorting && todrill.Count > 1)
                {
                    var sortedQueue = new List<AnnotateNode>(todrill);
                    sortedQueue.Sort(weightComparer);
                    todrill = new Queue<AnnotateNode>(sortedQueue);
                }
            }

            var orderedNodes = new List<AnnotateNode>(weights.Keys);
            orderedNodes.Sort(weightComparer);
            return orderedNodes;
        }

        static bool GraphBalance(
            AnnotateNode node,
            Dictionary<AnnotateNode, int> weights,
            int newWeight)
        {
            if (!weights.TryGetValue(node, out int weight))
                weight = 0;

            // Nothing changes when the node is already at least this heavy, and the false result
            // lets the caller skip reordering.
            if (weight >= newWeight)
                return false;
            weights[node] = newWeight;

            if (node.Ancestors == null)
                return true;

            Queue<AnnotateNode> todrill = new Queue<AnnotateNode>();

            todrill.Enqueue(node);

            while (todrill.Count > 0)
            {
                AnnotateNode drillNode = todrill.Dequeue();

                if (drillNode.Ancestors == null)
                    continue;

                if (!weights.TryGetValue(drillNode, out int drillNodeWeight))
                    drillNodeWeight = 0;

                drillNodeWeight++;

                foreach (AnnotateNode ancestor in drillNode.Ancestors)
                {
                    // Ancestors without a weight are left to the outer walk in GetSortedNodes,
                    // which weights and queues them when it reaches them.
                    if (!weights.ContainsKey(ancestor) ||
                        weights[ancestor] >= drillNodeWeight)
                        continue;

                    weights[ancestor] = drillNodeWeight;
                    // Keeps a node from being queued twice while it is still waiting.
                    if (todrill.Contains(ancestor))
                        continue;

                    todrill.Enqueue(ancestor);
                }
            }
            return true;
        }
    }
}
