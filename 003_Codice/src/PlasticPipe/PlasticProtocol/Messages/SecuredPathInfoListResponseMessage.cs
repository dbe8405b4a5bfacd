/*
 * Returns the secured path infos for a repository. SecurityHandlerMessagesSerialization writes the
 * list after the version and reads it back in that order. The field is an IList, so any list
 * implementation can be sent, though Deserialize assigns whatever that helper builds.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

using PlasticPipe.PlasticProtocol.Messages;
using SecurityHandlerMessagesSerialization = PlasticPipe.PlasticProtocol.Messages.Serialization.SecurityHandlerMessagesSerialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class SecuredPathInfoListResponseMessage : INetworkMessage
    {
        public IList<SecuredPathInfo> SecPathInfoList;

        public byte Version = (byte)VersionNumber.ZERO;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            // The whole list format, including its length, belongs to this helper.
            SecurityHandlerMessagesSerialization.SerializeSecuredPathInfoList(SecPathInfoList, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            SecPathInfoList = SecurityHandlerMessagesSerialization.DeserializeSecuredPathInfoList(reader);
        }
    }
}
