/*
 * Holds one comparison's virtual line mapping as two int lists, Left and Right, and makes
 * independent copies with Clone.
 */
using System.Collections.Generic;

namespace Codice.CM.Client.Differences.Graphic
{
    /// <summary>
    /// Stores the virtual lines mapping of one comparison.
    /// </summary>
    public class VirtualLinesMapping
    {
        public List<int> Left;
        public List<int> Right;

        public VirtualLinesMapping()
        {
            Left = new List<int>();
            Right = new List<int>();
        }

        /// <summary>
        /// Builds new lists presized to the source counts and copies each value, so later changes
        /// to either mapping's lists do not affect the other; a null mapping throws.
        /// </summary>
        public static VirtualLinesMapping Clone(VirtualLinesMapping mapping)
        {
            VirtualLinesMapping result = new VirtualLinesMapping();

            result.Left = new List<int>(mapping.Left.Count);
            result.Right = new List<int>(mapping.Right.Count);

            foreach (int currentLine in mapping.Left)
                result.Left.Add(currentLine);

            foreach (int currentLine in mapping.Right)
                result.Right.Add(currentLine);

            return result;
        }
    }
}
