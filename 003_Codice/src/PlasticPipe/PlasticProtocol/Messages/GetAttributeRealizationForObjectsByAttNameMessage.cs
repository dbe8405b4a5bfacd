/*
 * Asks for the realizations of one named attribute on a set of objects. The message holds the
 * repository, the attribute name, then a count followed by that many 64-bit object ids.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetAttributeRealizationForObjectsByAttNameMessage : INetworkMessage
    {
        public byte Version = 0;
        public RepId RepId;

        public string Attribute;

        public IList<long> ObjectIds;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteString(Attribute);
            // ObjectIds must be non-null. The count written here tells Deserialize how many ids to
            // read; for example, three ids produce 3 followed by three Int64 values.
            writer.WriteInt32(ObjectIds.Count);
            foreach (long objectId in ObjectIds)
                writer.WriteInt64(objectId);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            Attribute = reader.ReadString();
            // A negative count reads no ids and leaves an empty list, because the loop never runs.
            int count = reader.ReadInt32();
            // The result is always a List<long>, whatever IList type the sender used.
            ObjectIds = new List<long>();
            for (int i = 0; i < count; i++)
                ObjectIds.Add(reader.ReadInt64());
        }
    }
}
