using System.Collections;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    /// <summary>
    /// Asks for the attribute realizations of some objects: the RepId, then an Int32 count of object ids with one Int64 each.
    /// </summary>
    public class GetAttributeRealizationForObjectsMessage : INetworkMessage
    {
        public byte Version = 0;
        public RepId RepId;
        public IList ObjectIds;
        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteInt32(ObjectIds.Count);
            foreach (long objectId in ObjectIds)
                writer.WriteInt64(objectId);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            int count = reader.ReadInt32();
            ObjectIds = new ArrayList(count);
            for (int i = 0; i < count; i++)
                ObjectIds.Add(reader.ReadInt64());
        }
    }
}
