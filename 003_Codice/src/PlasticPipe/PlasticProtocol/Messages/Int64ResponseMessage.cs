/*
 * Returns one 64-bit integer as a versioned response, written and read as the version byte
 * followed by the Int64.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class Int64ResponseMessage : INetworkMessage
    {
        public byte Version = 0;
        public long Response;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            writer.WriteInt64(Response);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            Response = reader.ReadInt64();
        }
    }
}
