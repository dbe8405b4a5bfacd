/*
 * Serializable record of an item moved from one directory revision and path to another.
 */
using System;

namespace Codice.CM.Common.Replication
{
    [Serializable]
    public class ReplicatedMoveRealization : RepObjectInfo
    {
        public long ItemId;
        public long SrcDirRevId;
        public string SrcCMPath;
        public long DstDirRevId;
        public string DstCMPath;
    }
}
