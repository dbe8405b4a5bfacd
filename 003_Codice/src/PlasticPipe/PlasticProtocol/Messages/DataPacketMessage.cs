/*
 * Carries a DataPacket as a version byte, an Int32 size and that many buffer bytes; a null packet
 * is sent as size zero. Serialize calls ReleaseBuffer in its finally block, so each GetBuffer call
 * is matched even when a write throws. Deserialize builds a new packet through InitFromReader.
 */
using System;
using Codice.CM.Common.Serialization;
using Codice.CM.Common;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class DataPacketMessage : INetworkMessage
    {
        public byte Version = 0;
        public DataPacket DataPacket;

        public void Serialize (PlasticBinaryWriter writer) 
        {
            try
            {
                MethodVersion.Serialize(writer, Version);

                if (DataPacket == null)
                {
                    writer.WriteInt32(0);
                    return;
                }

                byte[] packetBuffer = DataPacket.GetBuffer();

                writer.WriteInt32((int)DataPacket.GetSize());
                writer.WriteBytes(packetBuffer, 0, (int)DataPacket.GetSize());
            }
            finally
            {
                if (DataPacket != null)
                    DataPacket.ReleaseBuffer();
            }
        }

        public void Deserialize (PlasticBinaryReader reader) 
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            DataPacket = new DataPacket();
            DataPacket.InitFromReader(reader);
        }
    }
}
