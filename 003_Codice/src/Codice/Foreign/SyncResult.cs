/*
 * Tallies a sync run: object, branch and changeset counts, the branches with conflicts and the
 * push outcome; the total adds pulled and pushed changesets.
 */
using System.Collections.Generic;

namespace Codice.Foreign
{
    public class SyncResult
    {
        public long Objects;
        public long Branches;
        public long PulledChangesets;
        public long PushedChangesets;
        public readonly List<string> ConflictBranches = new List<string>();
        public PushResult PushResult;

        public long TotalChangesets
        {
            get
            {
                return PulledChangesets + PushedChangesets;
            }
        }
    }

}
