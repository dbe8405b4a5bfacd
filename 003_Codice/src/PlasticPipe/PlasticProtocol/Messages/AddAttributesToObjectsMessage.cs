using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    /// <summary>
    /// Sets one attribute on several objects: the RepId, the attribute id, an Int32 count of object ids with one Int64 each, then an Int32 count of values with one string each.
    /// </summary>
    public class AddAttributesToObjectsMessage : INetworkMessage
    {
        public byte Version = 0;
        public RepId RepId;
        public long AttributeId;
        public long[] ObjectIds;
        public string[] AttributeValues;
        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteInt64(AttributeId);

            writer.WriteInt32(ObjectIds.Length);
            foreach (long objectId in ObjectIds)
                writer.WriteInt64(objectId);

            writer.WriteInt32(AttributeValues.Length);
            foreach (string value in AttributeValues)
                writer.WriteString(value);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            AttributeId = reader.ReadInt64();

            ObjectIds = new long[reader.ReadInt32()];
            for (int i = 0; i < ObjectIds.Length; i++)
                ObjectIds[i] = reader.ReadInt64();

            AttributeValues = new string[reader.ReadInt32()];
            for (int i = 0; i < AttributeValues.Length; i++)
                AttributeValues[i] = reader.ReadString();
        }
    }
}
