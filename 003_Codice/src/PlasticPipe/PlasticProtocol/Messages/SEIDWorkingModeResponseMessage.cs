/*
 * Returns the SEID working mode as one byte after the version. The version defaults to 1, and
 * Deserialize calls the version-one check instead of the version-zero check that most messages
 * here use.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class SEIDWorkingModeResponseMessage : INetworkMessage
    {
        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            writer.WriteByte((byte)SEIDWorkingMode);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionOne(reader);
            // The byte is cast back to SEIDWorkingMode, so both sides need the same enum values.
            SEIDWorkingMode = (SEIDWorkingMode)reader.ReadByte();
        }
        public SEIDWorkingMode SEIDWorkingMode;
        public byte Version = 1;
    }
}
