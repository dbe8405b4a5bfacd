using System.Collections.Generic;

namespace Codice.CM.Client.Differences.Graphic
{
    /// <summary>
    /// Creates an index for access to the virtual mapping.
    /// </summary>
    /// <remarks>
    /// Initializing the virtual mapping creates a lookup table of the index into the virtual 
    /// mapping list, by the mapped line in the file. This is used instead of doing a list lookup 
    /// to find the index, which is slower.
    /// </remarks>
    public class VirtualMappingIndex
    {
        /// <summary>
        /// Returns the index of the specified line.
        /// </summary>
        /// <param name="line">Line to search.</param>
        /// <returns>
        /// Returns an index >= 0 when the line is found; otherwise, returns -1, which means the line
        /// is a fake line or does not exist in the virtual mapping.
        /// </returns>
        public int GetLineIndex(int line)
        {
            // virtual mapping has a +1 on lines: 0 indicates a virtual line that doesn't exist.
            if (mIndex.ContainsKey(line + 1))
                return mIndex[line + 1];
            // Line 0 looks up key 1. A line that is missing or falls in the gap of a fake line
            // gives -1.
            return -1;
        }

        // key: line in virtual mapping 
        // value: index of line in virtual mapping
        Dictionary<int, int> mIndex = new Dictionary<int, int>();

        /// <summary>
        /// Entries are the file line plus one, and 0 marks a virtual line with no file line.
        /// Building the index takes one pass, after which each lookup is constant time.
        /// </summary>
        public VirtualMappingIndex(List<int> mapping)
        {
            for (int i = 0; i < mapping.Count; i++)
            {
                // 0 indicates a virtual line
                if (mapping[i] == 0)
                    continue;

                // When a mapped value repeats, the first index wins: [0,1,1,2] gives 1->1 and
                // 2->3.
                if (mIndex.ContainsKey(mapping[i]))
                    continue;

                mIndex.Add(mapping[i], i);
            }
        }
    }
}
