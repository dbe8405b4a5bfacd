/*
 * Looks up a marker by numeric id in a repository, sent as a version byte, the RepId and the id as
 * a 64-bit integer.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetMarkerInfoMessage : INetworkMessage
    {
        public byte Version = 0;
        public RepId RepId;
        public long MarkerId;

        public GetMarkerInfoMessage()
        {
        }

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteInt64(MarkerId);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            // Read as Int64 to match WriteInt64; a narrower read would leave the stream misaligned
            // for whatever is read next.
            MarkerId = reader.ReadInt64();
        }
    }
}
