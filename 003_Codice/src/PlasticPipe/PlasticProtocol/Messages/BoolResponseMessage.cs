/*
 * Carries one boolean answer, with the version byte first and the flag second. Deserialize reads
 * them back in that same order.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class BoolResponseMessage : INetworkMessage
    {
        public byte Version = 0;
        public bool Response;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            writer.WriteBool(Response);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            Response = reader.ReadBoolean();
        }
    }
}
