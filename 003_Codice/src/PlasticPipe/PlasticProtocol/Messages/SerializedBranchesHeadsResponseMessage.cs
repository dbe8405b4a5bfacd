/*
 * Sends a SerializedBranchesHeads payload after a version-zero header. The payload serializes
 * itself, and on receipt a fresh instance is built with null and then filled by its own
 * Deserialize.
 */
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Serialization.Replication;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class SerializedBranchesHeadsResponseMessage : INetworkMessage
    {
        public SerializedBranchesHeads BranchesHeads;

        public byte Version = (byte)MethodVersionVersion.Zero;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            BranchesHeads.Serialize(writer);
        }
        
        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            BranchesHeads = new SerializedBranchesHeads(null);
            BranchesHeads.Deserialize(reader);
        }
    }
}
