/*
 * Serializable link from an object id to its parent id.
 */
using System;

namespace Codice.CM.Common.Replication
{
    [Serializable]
    public class ReplicatedChildLink
    {
        public long ObjectId;
        public long ParentId;
    }
}
