/*
 * Looks up a branch by name within a repository. The message is the version byte, the RepId, and
 * then BranchName as a string. Deserialize reads those three in the same order, and the name is
 * always the last field.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetBranchInfoByNameMessage : INetworkMessage
    {
        public byte Version = 0;
        public RepId RepId;

        public string BranchName;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteString(BranchName);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            BranchName = reader.ReadString();
        }
    }
}
