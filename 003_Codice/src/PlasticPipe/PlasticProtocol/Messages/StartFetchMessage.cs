/*
 * Lays out a fetch request as a fixed sequence of fields after a version byte: source repository
 * and branch, destination identifier, source credentials, options, and SEID translation settings.
 * Only the encoding of the options depends on the version, through the paired static helpers, so
 * the other fields must keep the same order in Serialize and Deserialize.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class StartFetchMessage : INetworkMessage
    {
        public RepositoryInfo SrcRepInfo;
        public BranchInfo SrcBranchInfo;
        public RepId DstRepId;
        public Credentials SrcAuth;
        public FetchOptions Options;
        public Codice.CM.Common.Replication.EnumReplicationSEIDTranslationMode TranslationMode;
        public SEIDTranslationTable TranslationTable;

        public byte Version = (byte)MethodVersionVersion.One;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            // The same false argument goes to DeserializeRepositoryInfo, which keeps both sides
            // consistent.
            PlasticPipe.PlasticProtocol.Messages.Serialization.ObjectSerialization.SerializeRepositoryInfo(
                SrcRepInfo, false, writer);
            PlasticPipe.PlasticProtocol.Messages.Serialization.ObjectSerialization.SerializeSingleBranchInfo(
                SrcBranchInfo, writer);
            SerializedObjectManager.SerializeRepId(DstRepId, writer);
            SerializedSecurityObjectManager.SerializeCredentials(SrcAuth, writer);
            SerializeOptions(Options, Version, writer);
            // The translation mode is sent as a single byte and cast back to the enum on read.
            writer.WriteByte((byte)TranslationMode);
            SerializedSecurityObjectManager.SerializeSEIDTranslationTable(TranslationTable, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZeroOrOne(reader);
            SrcRepInfo = PlasticPipe.PlasticProtocol.Messages.Serialization.ObjectSerialization.DeserializeRepositoryInfo(
                false, reader);
            SrcBranchInfo = PlasticPipe.PlasticProtocol.Messages.Serialization.ObjectSerialization.DeserializeSingleBranchInfo(reader);
            DstRepId = SerializedObjectManager.DeserializeRepId(reader);
            SrcAuth = SerializedSecurityObjectManager.DeserializeCredentials(reader);
            Options = DeserializeOptions(reader, Version);
            TranslationMode = (Codice.CM.Common.Replication.EnumReplicationSEIDTranslationMode)
                reader.ReadByte();
            TranslationTable = SerializedSecurityObjectManager.DeserializeSEIDTranslationTable(reader);
        }

        static void SerializeOptions(
            FetchOptions options,
            byte version,
            PlasticBinaryWriter writer)
        {
            // Version one writes the whole flags value as one byte, and any other version writes
            // only whether FetchAcls is set. Example: with version zero, FetchAcls writes true and
            // the reader rebuilds FetchAcls, while any other flags are not carried.
            if (version == (byte)MethodVersionVersion.One)
            {
                writer.WriteByte((byte)options);
                return;
            }

            writer.WriteBool((options & FetchOptions.FetchAcls) == FetchOptions.FetchAcls);
        }

        static FetchOptions DeserializeOptions(
            PlasticBinaryReader reader,
            byte version)
        {
            if (version == (byte)MethodVersionVersion.One)
                return (FetchOptions)reader.ReadByte();

            // A version-zero message can express only FetchAcls or None.
            return reader.ReadBoolean() ? FetchOptions.FetchAcls : FetchOptions.None;
        }
    }
}
