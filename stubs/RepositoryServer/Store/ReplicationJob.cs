// STAND-IN: one replication on the stand-in repository server (stubs/RepositoryServer): the
// package handed out (export) or taken in (import), and the status that GetStatus answers.
using System.IO;

using Codice.CM.Common;
using Codice.CM.Common.Replication;

namespace Stubs.RepositoryServer
{
    public class ReplicationJob
    {
        public RepId RepId;
        // The package metadata that GetBigPackage hands out.
        public byte[] Metadata;
        // The package metadata that SendBigPackage takes in, and what ImportPackage made of it.
        public readonly MemoryStream Received = new MemoryStream();
        public ReplicationPackage Package;

        public ReplicationStatus GetStatus()
        {
            lock (this)
                return mStatus;
        }

        public void SetStatus(EnumReplicationStatus status, ReplicatedDataInfo info = null)
        {
            ReplicationStatus result = new ReplicationStatus();
            result.Status = status;
            result.Info = info;
            lock (this)
                mStatus = result;
        }

        public void SetError(System.Exception error)
        {
            ReplicationStatus result = new ReplicationStatus();
            result.Status = EnumReplicationStatus.Error;
            result.ErrorException = error;
            lock (this)
                mStatus = result;
        }

        ReplicationStatus mStatus = new ReplicationStatus();
    }
}
