/*
 * Requests the access token list, adding a one-byte options value from version one on. A
 * version-zero message holds only the version.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class ListAccessTokensMessage : INetworkMessage
    {
        public ListAccessTokensOptions Options;

        public byte Version = (byte)VersionNumber.ONE;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            // Version zero ends here, so Options is never written for it.
            if (Version == (byte)VersionNumber.ZERO)
                return;

            writer.WriteByte((byte)Options);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZeroOrOne(reader);

            // For version zero, Options keeps its default enum value.
            if (Version == (byte)VersionNumber.ZERO)
                return;

            Options = (ListAccessTokensOptions)reader.ReadByte();
        }
    }
}
