using System.Collections.Generic;

namespace Codice.CM.Client.Differences.Graphic
{
    /// <summary>
    /// Stores the virtual lines mapping of a three-way merge comparison.
    /// </summary>
    public class ThreeWayVirtualLinesMapping
    {
        /// <summary>
        /// Source changeset.
        /// </summary>
        public List<int> Src;

        /// <summary>
        /// Ancestor changeset.
        /// </summary>
        public List<int> Base;

        /// <summary>
        /// Destination changeset.
        /// </summary>
        public List<int> Dst;

        public ThreeWayVirtualLinesMapping()
        {
            // Unlike MergeVirtualLinesMapping, these are public fields, so callers can replace the
            // lists as well as fill them.
            Src = new List<int>();
            Base = new List<int>();
            Dst = new List<int>();
        }
    }
}
