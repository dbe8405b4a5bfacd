/*
 * Tells the destination repository how to import a package. It sends a version byte, the
 * destination RepId, a SEID translation mode as one byte, the translation table and a 64-bit
 * Timespan, and Deserialize reads them in that order.
 */
using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class ImportPackageMessage : INetworkMessage
    {
        public byte Version = 0;
        public RepId DstRepId;
        public EnumReplicationSEIDTranslationMode TranslationMode;
        public SEIDTranslationTable TranslationTable;
        public long Timespan;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(DstRepId, writer);
            // The mode enum is narrowed to a byte and cast back on reading, so its values must fit
            // in 0 to 255.
            writer.WriteByte((byte)TranslationMode);
            SerializedSecurityObjectManager.SerializeSEIDTranslationTable(
                TranslationTable, writer);
            writer.WriteInt64(Timespan);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            DstRepId = SerializedObjectManager.DeserializeRepId(reader);
            TranslationMode = (EnumReplicationSEIDTranslationMode)reader.ReadByte();
            TranslationTable = SerializedSecurityObjectManager.
                DeserializeSEIDTranslationTable(reader);
            // Read as Int64, matching WriteInt64.
            Timespan = reader.ReadInt64();
        }
    }
}
