/*
 * Writes and reads the replication operation header of a package: repository id, package flag,
 * then the source GUID, server and repository name. Each Deserialize method reads fields in
 * exactly the order its Serialize counterpart writes them.
 */
namespace Codice.CM.Common.Serialization.Replication
{
    using Codice.CM.Common.Replication;

    public class ReplicationSourceInfoSerializer
    {
        public static void SerializeReplicationInfo(
            PlasticBinaryWriter writer, ReplicationOperationInfo replOpInfo)
        {
            // Field order is the wire format. Adding or moving a field here needs the same change
            // in DeserializeReplicationInfo, or every later field is misread.
            SerializedObjectManager.SerializeRepId(replOpInfo.RepId, writer);

            writer.WriteBool(replOpInfo.bPackage);

            SerializeReplicationSourceInfo(writer, replOpInfo.Source);
        }

        public static ReplicationOperationInfo DeserializeReplicationInfo(PlasticBinaryReader reader)
        {
            ReplicationOperationInfo result = new ReplicationOperationInfo();

            result.RepId = SerializedObjectManager.DeserializeRepId(reader);

            result.bPackage = reader.ReadBoolean();

            result.Source = DeserializeReplicationSourceInfo(reader);

            return result;
        }

        public static void SerializeReplicationSourceInfo(
            PlasticBinaryWriter writer, ReplicationSourceInfo replSourceInfo)
        {
            SerializedObjectManager.SerializeGUID(replSourceInfo.GUID, writer);

            // always write string(empty doesn't imply much overhead)
            writer.WriteString(replSourceInfo.Server ?? string.Empty);

            // always write string(empty doesn't imply much overhead)
            writer.WriteString(replSourceInfo.RepositoryName ?? string.Empty);
        }

        public static ReplicationSourceInfo DeserializeReplicationSourceInfo(PlasticBinaryReader reader)
        {
            ReplicationSourceInfo result = new ReplicationSourceInfo();

            result.GUID = SerializedObjectManager.DeserializeGUID(reader);

            // A Server or RepositoryName that was null when written comes back as an empty string,
            // never null.
            result.Server = reader.ReadString();

            result.RepositoryName = reader.ReadString();

            return result;
        }
    }
}
