/*
 * Carries a transaction GUID and, from version one on, the highest pushed-file response version
 * the requester accepts, written between the version byte and the GUID.
 */
using System;

using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    class GetPushedFilesMessage : INetworkMessage
    {
        internal Guid TransactionId;

        internal byte Version = (byte)MethodVersionVersion.One;
        internal byte MaxResponseVersion = (byte)PushedFileMessageVersion.Two;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            if (Version >= (byte)MethodVersionVersion.One)
                writer.WriteByte(MaxResponseVersion);
            SerializedObjectManager.SerializeGUID(TransactionId, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZeroOrOne(reader);
            // Without that byte, as in version zero, the limit falls back to
            // PushedFileMessageVersion.One rather than to Zero.
            MaxResponseVersion = Version >= (byte)MethodVersionVersion.One ?
                reader.ReadByte() : (byte)PushedFileMessageVersion.One;
            TransactionId = SerializedObjectManager.DeserializeGUID(reader);
        }
    }
}
