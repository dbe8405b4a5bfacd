/*
 * Carries a SerializedBranchesCandidates object that writes and reads itself after a version-zero
 * header.
 */
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Serialization.Replication;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class SerializedBranchesCandidatesResponseMessage : INetworkMessage
    {
        public SerializedBranchesCandidates BranchesCandidates;

        public byte Version = (byte)MethodVersionVersion.Zero;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            // A null payload is replaced by an instance built with null, so a payload is always
            // written and the field is no longer null afterwards.
            if (BranchesCandidates == null)
                BranchesCandidates = new SerializedBranchesCandidates(null);
            BranchesCandidates.Serialize(writer);
        }
        
        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            // The reader builds a new instance and lets it fill itself from the stream.
            BranchesCandidates = new SerializedBranchesCandidates(null);
            BranchesCandidates.Deserialize(reader);
        }
    }
}
