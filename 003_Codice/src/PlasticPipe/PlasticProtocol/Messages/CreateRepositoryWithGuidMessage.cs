/*
 * Writes a version byte, a repository name, a repository GUID and, from version one on, a type
 * byte, in that order; Deserialize mirrors each step.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class CreateRepositoryWithGuidMessage : INetworkMessage
    {
        public string RepName;
        public System.Guid RepGuid;
        public RepositoryType RepType;

        public byte Version = (byte)MethodVersionVersion.One;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            writer.WriteString(RepName);
            // The GUID is written before the version test, so both versions carry it; only the
            // type byte depends on the version.
            SerializedObjectManager.SerializeGUID(RepGuid, writer);

            if (Version == 0)
                return;

            writer.WriteByte((byte)RepType);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZeroOrOne(reader);

            RepName = reader.ReadString();
            RepGuid = SerializedObjectManager.DeserializeGUID(reader);

            // With version zero the type byte is absent and value 1 is used, which mirrors the
            // early return in Serialize.
            RepType = (RepositoryType)(Version == 0 ?
                1 : reader.ReadByte());
        }
    }
}
