/*
 * Carries one AccessTokenInfo as a response. The version goes first through MethodVersion, then
 * SecurityHandlerMessagesSerialization writes the single token. Deserialize reads the version
 * before the token, so both sides must keep this order to stay aligned on the stream.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

using PlasticPipe.PlasticProtocol.Messages;
using SecurityHandlerMessagesSerialization = PlasticPipe.PlasticProtocol.Messages.Serialization.SecurityHandlerMessagesSerialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class AccessTokenInfoResponseMessage : INetworkMessage
    {
        public AccessTokenInfo AccessTokenInfo;

        public byte Version = (byte)VersionNumber.ZERO;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SecurityHandlerMessagesSerialization.SerializeSingleAccessTokenInfo(AccessTokenInfo, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            // Reading out of order would parse the token from the version bytes.
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            AccessTokenInfo = SecurityHandlerMessagesSerialization.DeserializeSingleAccessTokenInfo(reader);
        }
    }
}
