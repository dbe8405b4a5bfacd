/*
 * Carries one revision to annotate. Version 1 adds the response-version byte and encodes hashes in
 * binary. Version 0 uses no binary hash option and appends the revision's checked-out flag as a
 * trailing boolean.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    internal class GetAnnotateMessage : INetworkMessage
    {
        internal RevisionInfo RevisionInfo;

        internal byte Version = 1;
        internal byte MaxResponseVersion = 3;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            if (Version >= 1)
                writer.WriteByte(MaxResponseVersion);

            ObjectSerialization.SerializeSingleRevisionInfo(
                RevisionInfo, 
                Version < 1 ? SerializeHashInfo.Options.None : SerializeHashInfo.Options.UseBinary,
                writer);

            if (Version == 0)
                writer.WriteBool(RevisionInfo.CheckedOut);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZeroOrOne(reader);
            MaxResponseVersion = Version >= 1 ? reader.ReadByte() : (byte)0;

            RevisionInfo = ObjectSerialization.DeserializeSingleRevisionInfo(
                Version < 1 ? SerializeHashInfo.Options.None : SerializeHashInfo.Options.UseBinary, 
                reader);

            // The version 0 checked-out flag is read so that the stream position moves past it,
            // but its value is discarded.
            if (Version == 0) reader.ReadBoolean();
        }
    }
}
