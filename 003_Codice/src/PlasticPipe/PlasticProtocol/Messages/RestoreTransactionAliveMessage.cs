/*
 * Sends a version byte and, from version 1 on, a 32-bit TimeOut. Version-0 messages carry no
 * timeout and are read with TimeOut set to -1.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class RestoreTransactionAliveMessage : INetworkMessage
    {
        public byte Version = 1;
        public int TimeOut = -1;

        public RestoreTransactionAliveMessage()
        {
        }

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            if (Version > 0)
                writer.WriteInt32(TimeOut);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZeroOrOne(reader);
            // Reset before the version check so that a version-0 message never keeps a value from
            // an earlier read.
            TimeOut = -1;
            if (Version > 0)
            {
                TimeOut = reader.ReadInt32();
            }
        }
    }
}
