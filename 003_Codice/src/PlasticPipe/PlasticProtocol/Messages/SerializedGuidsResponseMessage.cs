/*
 * Wraps a SerializedGuids payload behind a version-zero header: the version byte comes first and
 * then the payload writes itself, while reading creates a new SerializedGuids with null and lets
 * it read its own fields.
 */
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Serialization.Replication;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class SerializedGuidsResponseMessage : INetworkMessage
    {
        public SerializedGuids Guids;

        public byte Version = (byte)MethodVersionVersion.Zero;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            Guids.Serialize(writer);
        }
        
        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            Guids = new SerializedGuids(null);
            Guids.Deserialize(reader);
        }
    }
}
