/*
 * Trims a node's list of line mappings before use: repeated mappings are dropped, and entries for
 * lines that already have a revision are blanked. Both operations change the given lists in place.
 */
using System.Collections.Generic;

using Codice.Client.Commands;

namespace Codice.Client.BaseCommands.Annotate.File
{
    internal static class MappingCleaner
    {
        internal static void RemoveDuplicates(List<List<int>> mappings)
        {
            for (int a_pos = 0; a_pos < mappings.Count - 1; a_pos++)
            {
                List<int> mapping_a = mappings[a_pos];

                // b is walked from the end so that RemoveAt does not shift the indexes still to be
                // checked; the earlier copy is kept.
                for (int b_pos = mappings.Count - 1; b_pos > a_pos; b_pos--)
                {
                    List<int> mapping_b = mappings[b_pos];

                    if (!MappingDuplicatedChecker.IsDuplicated(mapping_a, mapping_b))
                        continue;

                    mappings.RemoveAt(b_pos);
                }
            }
        }

        internal static void CleanAlreadyAnnotatedLines(List<List<int>> mappings, List<AnnotateInfo> linesInfo)
        {
            foreach (List<int> mapping in mappings)
                CleanAlreadyAnnotatedLines(mapping, linesInfo);
        }

        static void CleanAlreadyAnnotatedLines(List<int> mapping, List<AnnotateInfo> linesInfo)
        {
            for (int i = 0; i < mapping.Count; i++)
            {
                int linePosition = mapping[i];

                // An entry that points at an annotated result line becomes -1, so no later step
                // assigns that line again.
                if (linePosition == -1)
                    continue;

                if (linesInfo[linePosition].Rev == null)
                    continue;

                mapping[i] = -1;
            }
        }
    }
}
