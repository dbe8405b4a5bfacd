/*
 * Describes a push from a source repository and branch to a destination repository with its
 * credentials, plus two boolean switches and the SEID translation settings. Only version zero is
 * handled, so the layout is fixed, and Serialize and Deserialize must list the fields in the same
 * order.
 */
using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class StartPushMessage : INetworkMessage
    {
        public RepId SrcRepId;
        public BranchInfo SrcBranchInfo;

        public RepositoryInfo DstRepInfo;
        public Credentials DstAuth;

        public bool FetchAcls;
        public bool CheckConflicts;

        public EnumReplicationSEIDTranslationMode TranslationMode;
        public SEIDTranslationTable TranslationTable;

        public byte Version = (byte)MethodVersionVersion.Zero;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(SrcRepId, writer);
            PlasticPipe.PlasticProtocol.Messages.Serialization.ObjectSerialization.SerializeSingleBranchInfo(SrcBranchInfo, writer);
            // The false argument matches the one that Deserialize passes to
            // DeserializeRepositoryInfo.
            PlasticPipe.PlasticProtocol.Messages.Serialization.ObjectSerialization.SerializeRepositoryInfo(
                DstRepInfo, false, writer);
            SerializedSecurityObjectManager.SerializeCredentials(DstAuth, writer);
            // FetchAcls is a plain bool here, whereas the fetch request packs it inside a
            // FetchOptions value.
            writer.WriteBool(FetchAcls);
            writer.WriteBool(CheckConflicts);
            // The translation mode travels as one byte and is cast back to the enum on read.
            writer.WriteByte((byte)TranslationMode);
            SerializedSecurityObjectManager.SerializeSEIDTranslationTable(TranslationTable, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            SrcRepId = SerializedObjectManager.DeserializeRepId(reader);
            SrcBranchInfo = PlasticPipe.PlasticProtocol.Messages.Serialization.ObjectSerialization.DeserializeSingleBranchInfo(reader);
            DstRepInfo = PlasticPipe.PlasticProtocol.Messages.Serialization.ObjectSerialization.DeserializeRepositoryInfo(
                false, reader);
            DstAuth = SerializedSecurityObjectManager.DeserializeCredentials(reader);
            // The two booleans are read in the order they were written, FetchAcls before
            // CheckConflicts; swapping them would swap their meanings with no error.
            FetchAcls = reader.ReadBoolean();
            CheckConflicts = reader.ReadBoolean();
            TranslationMode = (EnumReplicationSEIDTranslationMode)reader.ReadByte();
            TranslationTable = SerializedSecurityObjectManager.DeserializeSEIDTranslationTable(reader);
        }
    }
}
