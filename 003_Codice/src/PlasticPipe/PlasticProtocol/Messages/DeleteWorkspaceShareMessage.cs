/*
 * Asks for workspace shares to be removed from a repository, using one of two wire formats chosen
 * by Version. Version00 carries the RepId and a single user SEID. Version01, the default, carries
 * a list of user SEIDs and a list of shared item ids.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using PlasticPipe.PlasticProtocol.Messages.Serialization;
using static PlasticPipe.PlasticProtocol.Messages.MethodVersion;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class DeleteWorkspaceShareMessage : INetworkMessage
    {
        public byte Version = Version01;

        public RepId RepId;
        public List<SEID> Users;
        public List<long> SharedItemIds;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);

            // Version00 sends only Users[0], so Users must hold at least one entry, and
            // SharedItemIds is not sent.
            if (Version == Version00)
            {
                SerializedSecurityObjectManager.SerializeSEID(Users[0], writer);
                return;
            }

            SerializeListOfSeids.Serialize(Users, writer);
            SerializeListOfLongs.Serialize(SharedItemIds, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZeroOrOne(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);

            if (Version == Version00)
            {
                // Wraps the single SEID in a one-element list and leaves SharedItemIds null.
                Users = new List<SEID>(1) { SerializedSecurityObjectManager.DeserializeSEID(reader) };
                return;
            }

            Users = SerializeListOfSeids.Deserialize(reader);
            SharedItemIds = SerializeListOfLongs.Deserialize(reader);
        }
    }
}
