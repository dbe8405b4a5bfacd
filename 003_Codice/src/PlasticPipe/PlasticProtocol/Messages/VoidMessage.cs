/*
 * An empty message whose only content is its version byte. It is written as 0, and on read it
 * passes through the zero-version check before being stored.
 */
using System;

using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class VoidMessage :
        INetworkMessage
    {
        public byte Version = 0;

        /************************************************************************
         *                  Serialization - Deserialization 
         ************************************************************************/
        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
        }
    }
}
