/*
 * Asks for the GUID of an object given its numeric id in a repository. The layout is a version
 * byte, the RepId and the id as a 64-bit integer.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetObjectGuidMessage : INetworkMessage
    {
        public byte Version = 0;
        public RepId RepId;
        public long ObjId;

        public GetObjectGuidMessage()
        {
        }

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteInt64(ObjId);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            // Must stay Int64 to pair with WriteInt64 in Serialize.
            ObjId = reader.ReadInt64();
        }
    }
}
