/*
 * Names a transaction by GUID and, from version one on, tells the peer the highest
 * pushed-file-revision response version the requester accepts.
 */
using System;

using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    class GetPushedFileRevisionsMessage : INetworkMessage
    {
        internal Guid TransactionId;

        internal byte Version = (byte)MethodVersionVersion.One;
        /// <summary>
        /// Goes on the wire right after the version byte and before the GUID, and only when Version
        /// is at least One.
        /// </summary>
        internal byte MaxResponseVersion = (byte)PushedFileRevisionMessageVersion.Three;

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
            // A version-zero sender never states a limit, so the reader assumes
            // PushedFileRevisionMessageVersion.Zero before it reads the GUID.
            MaxResponseVersion = Version >= (byte)MethodVersionVersion.One ?
                reader.ReadByte() : (byte)PushedFileRevisionMessageVersion.Zero;
            TransactionId = SerializedObjectManager.DeserializeGUID(reader);
        }
    }
}
