/*
 * Progress of a replication run: its status, a progress counter starting at zero, any exception
 * raised and the counts of created objects.
 */
using System;

namespace Codice.CM.Common.Replication
{
    [Serializable]
    public class ReplicationStatus
    {
        [Serializable]
        public enum RequestSource : short
        {
            Server,
            Client
        };

        public EnumReplicationStatus Status;
        public long Progress = 0;
        public Exception ErrorException;
        public ReplicatedDataInfo Info;
    }
}
