/*
 * Serializable record of an attribute value applied to a source object id.
 */
using System;

namespace Codice.CM.Common.Replication
{
    [Serializable]
    public class ReplicatedAttributeRealization : RepObjectInfo
    {
        public long AttributeId;
        public long SourceObject;
        public string Value;
    }
}
