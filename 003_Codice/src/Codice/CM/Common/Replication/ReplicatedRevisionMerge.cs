/*
 * Serializable record of a merge between two revisions, with a type and a link id.
 */
using System;

namespace Codice.CM.Common.Replication
{
    [Serializable]
    public class ReplicatedRevisionMerge
    {
        public long SrcRevId;
        public long DstRevId;
        public short Type;
        public long LinkRealId;
    }
}
