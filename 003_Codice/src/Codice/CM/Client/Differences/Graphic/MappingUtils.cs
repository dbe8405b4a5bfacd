/*
 * Builds and reads line mappings in which each entry stands for one virtual line and holds a
 * 1-based real line number, or 0 for a padding line.
 */
using System.Collections.Generic;

namespace Codice.CM.Client.Differences.Graphic
{
    public class MappingUtils
    {
        public static int FindNearestLine(List<int> mapping, int virtualLineIndex)
        {
            for (int i = virtualLineIndex; i >= 0; i--)
            {
                if (mapping[i] > 0)
                    return mapping[i];
            }
            return 0;
        }

        /// <summary>
        /// Appends firstLine + 1 onward: (list, 3, 2) appends 4 and 5 and returns 5. A count of 0
        /// or less appends nothing and returns firstLine.
        /// </summary>
        public static int AddLinesToMapping(List<int> mapping, int firstLine, int numLines)
        {
            for (int i = 0; i < numLines; i++)
                mapping.Add(++firstLine);
            return firstLine;
        }

        public static void AddVirtualLinesToMapping(List<int> mapping, int numLines)
        {
            for (int i = 0; i < numLines; i++)
                mapping.Add(0);
        }
    }
}
