/*
 * Serializable copy of a security identity, keeping its data string and group flag, paired with an
 * id and a name.
 */
using System;

namespace Codice.CM.Common.Replication
{
    [Serializable]
    public class ReplicatedSEID
    {
        public ReplicatedSEID(long id, SEID seid, string name)
        {
            data = seid.Data;
            Id = id;
            bIsGroup = seid.IsGroup;
            this.name = name;
        }

        public string data;
        public bool bIsGroup;
        public long Id;
        public string name;
    }
}
