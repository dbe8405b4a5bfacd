/*
 * Serializable record of a link applied between a source and a destination object.
 */
using System;

namespace Codice.CM.Common.Replication
{
    [Serializable]
    public class ReplicatedLinkRealization : RepObjectInfo
    {
        public long LinkId;
        public long SrcId;
        public long DstId;
    }
}
