/*
 * Requests merges for one object. The message holds the repository id and the object id, then the
 * object type and the merge change type, each enum sent as one byte.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    class GetRevisionMergesMessage : INetworkMessage
    {
        public GetRevisionMergesMessage()
        {
        }

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteInt64(ObjId);
            // Each enum is cast to a single byte, so only values from 0 to 255 survive the trip,
            // and both sides must share the same numeric values.
            writer.WriteByte((byte)ObjectType);
            writer.WriteByte((byte)MergeChangeType);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            ObjId = reader.ReadInt64();
            ObjectType = (ObjectType)reader.ReadByte();
            MergeChangeType = (MergeChangeType)reader.ReadByte();
        }

        internal byte Version = 0;

        internal RepId RepId;
        internal long ObjId;
        internal ObjectType ObjectType;
        internal MergeChangeType MergeChangeType;
    }
}
