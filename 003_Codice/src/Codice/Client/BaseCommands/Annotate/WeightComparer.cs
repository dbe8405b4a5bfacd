/*
 * Sorts AnnotateNode values in ascending order of an integer weight taken from a dictionary given
 * at construction. A node missing from the dictionary counts as weight 0.
 */
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.Client.BaseCommands.Annotate
{
    internal class WeightComparer : IComparer<AnnotateNode>
    {
        public WeightComparer(Dictionary<AnnotateNode, int> weights)
        {
            mWeights = weights;
        }

        //(from IComparer<AnnotateNode>)
        public int Compare(AnnotateNode x, AnnotateNode y)
        {
            int weightX;
            // Because absent nodes weigh 0, negative weights sort before them. Example: weights
            // {a: -1} with b absent gives Compare(a, b) = -1.
            if (!mWeights.TryGetValue(x, out weightX))
                weightX = 0;

            int weightY;
            if (!mWeights.TryGetValue(y, out weightY))
                weightY = 0;

            if (weightX == weightY)
            {
                return 0;
            }

            if (weightX < weightY)
            {
                return -1;
            }

            return 1;
        }

        Dictionary<AnnotateNode, int> mWeights;
    }
}
