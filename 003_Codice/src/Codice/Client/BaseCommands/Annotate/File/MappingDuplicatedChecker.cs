/*
 * Compares line mappings element by element to tell whether one mapping repeats another.
 */
using System.Collections.Generic;

namespace Codice.Client.BaseCommands.Annotate.File
{
    internal class MappingDuplicatedChecker
    {
        internal static bool IsDifferentToAll(
            List<int> mapping, List<List<int>> mappings)
        {
            if (mappings.Count == 0)
                return true;

            foreach (List<int> checkedMapping in mappings)
                if (IsDuplicated(checkedMapping, mapping))
                    return false;

            return true;
        }

        /// <summary>
        /// Compares only the first mappingA.Count entries, so mappingB must have at least that
        /// many. An empty mappingA matches any mapping.
        /// </summary>
        internal static bool IsDuplicated(List<int> mappingA, List<int> mappingB)
        {
            for (int i = 0; i < mappingA.Count; i++)
                if (mappingA[i] != mappingB[i])
                    return false;

            return true;
        }
    }
}
