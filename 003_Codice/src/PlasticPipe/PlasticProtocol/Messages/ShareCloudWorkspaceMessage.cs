/*
 * Shares a repository's cloud workspace under a name with users, using one of three wire versions
 * chosen by Version. All versions start with the version, RepId and Name. Version00 and Version01
 * then send a single SEID, and Version01 adds the shared item ids. Version02, the default, sends
 * the shared item ids followed by a list of user SEIDs.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using PlasticPipe.PlasticProtocol.Messages.Serialization;
using static PlasticPipe.PlasticProtocol.Messages.MethodVersion;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class ShareCloudWorkspaceMessage : INetworkMessage
    {
        public byte Version = Version02;

        public RepId RepId;
        public string Name;
        public List<SEID> Users;
        public List<long> SharedItemIds;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteString(Name);

            // Before Version02 only Users[0] is sent, so Users needs at least one entry.
            if (Version < Version02)
                SerializedSecurityObjectManager.SerializeSEID(Users[0], writer);

            if (Version == Version00)
                return;

            SerializeListOfLongs.Serialize(SharedItemIds, writer);

            if (Version == Version01)
                return;

            SerializeListOfSeids.Serialize(Users, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersion(reader, Version00, Version02);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            Name = reader.ReadString();

            // Versions before Version02 fill Users with a one-element list, and Version00 leaves
            // SharedItemIds null.
            if (Version < Version02)
                Users = new List<SEID>(1) { SerializedSecurityObjectManager.DeserializeSEID(reader) };

            if (Version == Version00)
                return;

            SharedItemIds = SerializeListOfLongs.Deserialize(reader);

            if (Version == Version01)
                return;

            Users = SerializeListOfSeids.Deserialize(reader);
        }
    }
}
