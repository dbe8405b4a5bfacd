/*
 * Wraps one 32-bit integer after the version byte. Deserialize reads the version and then the
 * integer, the same order Serialize writes them.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class Int32Message : INetworkMessage
    {
        public byte Version = 0;
        public int Int32;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            writer.WriteInt32(Int32);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            Int32 = reader.ReadInt32();
        }
    }
}
