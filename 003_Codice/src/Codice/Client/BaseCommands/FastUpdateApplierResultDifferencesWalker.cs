/*
 * Flattens a tree of applier results into one list of differences, walking it depth-first with
 * each node's own differences placed before those of its children.
 */
using System.Collections.Generic;

using Codice.CM.Common.Merge;

namespace Codice.Client.BaseCommands
{
    internal static class FastUpdateApplierResultDifferencesWalker
    {
        internal static List<Difference> GetAllDifferences(FastUpdateApplierResult applierResult)
        {
            List<Difference> differences = new List<Difference>();
            FillDifferences(applierResult, differences);
            return differences;
        }

        private static void FillDifferences(
            FastUpdateApplierResult result, List<Difference> differences)
        {
            // A null root yields an empty list rather than an exception.
            if (result == null)
                return;

            if (result.HasDifferences)
            {
                foreach (Difference diff in result.Differences)
                    differences.Add(diff);
            }

            if (!result.HasChildren)
                return;

            // Children are visited in the order they were added, so a parent with differences P
            // and children A and B gives P, then A's subtree, then B's.
            foreach (FastUpdateApplierResult child in result.Children)
                FillDifferences(child, differences);
        }
    }
}
