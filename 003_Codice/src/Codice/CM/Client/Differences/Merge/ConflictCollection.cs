/*
 * Holds a merge's conflicts, which are read as FileConflict objects in order, together with a
 * separate count of those not resolvable automatically.
 */
using System.Collections;

namespace Codice.CM.Client.Differences.Merge
{
    public class ConflictCollection
    {
        public ConflictCollection()
        {
            Conflicts = new ArrayList();
            NumNotAutomaticConflicts = 0;
        }

        public ArrayList Conflicts;
        public int NumNotAutomaticConflicts;
    }
}
