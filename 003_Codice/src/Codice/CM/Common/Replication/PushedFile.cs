/*
 * Links a destination revision id to the source revision it came from.
 */
using System;

namespace Codice.CM.Common.Replication
{
    [Serializable]
    public class PushedFile
    {
        public long DstRevId;
        public RevisionInfo SrcRevInfo;
    }
}
