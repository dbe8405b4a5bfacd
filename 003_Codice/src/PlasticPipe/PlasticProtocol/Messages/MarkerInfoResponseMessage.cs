/*
 * Returns a single marker info after a version byte, using the paired single-marker helpers of
 * ObjectSerialization on both sides.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class MarkerInfoResponseMessage : INetworkMessage
    {
        public byte Version = 0;
        public MarkerInfo MarkerInfo;

        public MarkerInfoResponseMessage()
        {
        }

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            ObjectSerialization.SerializeSingleMarkerInfo(MarkerInfo, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            // Only version 0 reaches this read; any other byte has already thrown.
            MarkerInfo = ObjectSerialization.DeserializeSingleMarkerInfo(reader);
        }
    }
}
