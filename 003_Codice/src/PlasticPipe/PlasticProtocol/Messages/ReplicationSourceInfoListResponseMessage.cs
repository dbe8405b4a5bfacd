/*
 * Sends a list of replication sources as an array after a version-zero header. The field is a
 * non-generic IList, so Serialize copies it into a typed array before it hands the array to
 * ObjectSerialization.
 */
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Common.Serialization;

using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class ReplicationSourceInfoListResponseMessage : INetworkMessage
    {
        public IList ReplicationSourceList;

        public byte Version = (byte)MethodVersionVersion.Zero;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            // Every element must be a ReplicationSourceInfo for the copy into this typed array to
            // succeed.
            ReplicationSourceInfo[] sourceInfoArray = new ReplicationSourceInfo[ReplicationSourceList.Count];
            ReplicationSourceList.CopyTo(sourceInfoArray, 0);
            ObjectSerialization.SerializeReplicationSourceInfoArray(sourceInfoArray, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            // After reading, the field holds a List<ReplicationSourceInfo>, whatever list type the
            // sender used.
            ReplicationSourceList = new List<ReplicationSourceInfo>(
                ObjectSerialization.DeserializeReplicationSourceInfoArray(reader));
        }
    }
}
