/*
 * Carries a list of AccessTokenInfo back to the caller. Serialize writes the version through
 * MethodVersion and then hands the whole list to SecurityHandlerMessagesSerialization. Deserialize
 * consumes the same two parts in the same order, so a change to either side needs the matching
 * change on the other.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

using PlasticPipe.PlasticProtocol.Messages;
using SecurityHandlerMessagesSerialization = PlasticPipe.PlasticProtocol.Messages.Serialization.SecurityHandlerMessagesSerialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class AccessTokenInfoListResponseMessage : INetworkMessage
    {
        public List<AccessTokenInfo> AccessTokenInfoList;

        public byte Version = (byte)VersionNumber.ZERO;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SecurityHandlerMessagesSerialization.SerializeAccessTokenInfoList(AccessTokenInfoList, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            // The version must be read first, because the list starts at the stream position right
            // after it.
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            AccessTokenInfoList = SecurityHandlerMessagesSerialization.DeserializeAccessTokenInfoList(reader);
        }
    }
}
