/*
 * Asks to delete one secured path, identified by repository and path id. Both are written after
 * the version and read back in the same order.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class DeleteSecuredPathMessage : INetworkMessage
    {
        public RepId RepId;
        public long SecuredPathId;

        public byte Version = (byte)VersionNumber.ZERO;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            // The id travels as a full 64-bit integer.
            writer.WriteInt64(SecuredPathId);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            SecuredPathId = reader.ReadInt64();
        }
    }
}
