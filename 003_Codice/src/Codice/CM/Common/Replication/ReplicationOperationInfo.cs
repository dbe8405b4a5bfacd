/*
 * Serializable description of a replication: its source, the target repository id and a package
 * flag.
 */
using System;

namespace Codice.CM.Common.Replication
{
    [Serializable]
    public class ReplicationOperationInfo
    {
        public ReplicationSourceInfo Source;
        public RepId RepId;
        public bool bPackage;
    }
}
