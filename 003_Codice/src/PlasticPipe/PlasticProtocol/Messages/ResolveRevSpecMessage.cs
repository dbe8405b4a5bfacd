/*
 * Carries a request to resolve a revision spec within one repository. Version 1 adds the
 * response-version byte right after the version. The repository id and spec encoding are the same
 * in both versions.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    internal class ResolveRevSpecMessage : INetworkMessage
    {
        internal RepId RepId;
        internal RevSpec Spec;

        internal byte Version = 1;
        internal byte MaxResponseVersion = 3;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            if (Version >= 1)
                writer.WriteByte(MaxResponseVersion);

            SerializedObjectManager.SerializeRepId(RepId, writer);

            ItemHandlerMessagesSerialization.SerializeRevSpec(Spec, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZeroOrOne(reader);
            // A version 0 sender writes no response version, so 0 is assumed.
            MaxResponseVersion = (Version >= 1) ? reader.ReadByte() : (byte)0;

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            Spec = ItemHandlerMessagesSerialization.DeserializeRevSpec(reader);
        }
    }
}
