/*
 * Wraps a revision merge array. A version byte of 0 is written and checked with
 * DeserializeCheckVersionZero, and SerializeRevisionMerges both writes the array and reads it
 * back.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    internal class SerializedRevisionMergesResponseMessage : INetworkMessage
    {
        internal RevisionMerge[] RevisionMerges;
        internal byte Version = 0;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializeRevisionMerges.Serialize(RevisionMerges, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RevisionMerges = SerializeRevisionMerges.Deserialize(reader);
        }
    }
}
