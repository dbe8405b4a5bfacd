/*
 * Serializable holder for arrays of incoming and outgoing changesets.
 */
using System;

namespace Codice.CM.Common.Replication
{
    [Serializable]
    public class PendingChangesets
    {
        public ChangesetInfo[] Incoming;
        public ChangesetInfo[] Outgoing;
    }
}
