/*
 * True when a merge result has no conflict tree or its conflict tree reports itself empty.
 */
using Codice.CM.Common;

namespace Codice.Client.GameUI.Merge
{
    public static class MergeConflictsAre
    {
        public static bool Empty(MergeResult merges)
        {
            return merges.ResultConflicts == null || merges.ResultConflicts.IsEmpty();
        }
    }
}
