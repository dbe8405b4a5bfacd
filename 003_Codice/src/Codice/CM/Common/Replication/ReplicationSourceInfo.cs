/*
 * Identifies a replication source by id, server, repository name and GUID.
 */
using System;

namespace Codice.CM.Common.Replication
{
    [Serializable]
    public class ReplicationSourceInfo
    {
        public long Id;
        public string Server;
        public string RepositoryName;
        public Guid GUID;
    }
}
