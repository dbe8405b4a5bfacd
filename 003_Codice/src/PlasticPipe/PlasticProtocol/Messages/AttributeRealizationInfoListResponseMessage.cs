/*
 * Carries a list of AttributeRealizationInfo as a versioned response, sent on the wire as an
 * array. Serialize copies the list into an array before handing it to ObjectSerialization.
 * Deserialize wraps the array it reads in a new List.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class AttributeRealizationInfoListResponseMessage : INetworkMessage
    {
        public byte Version = 0;
        public List<AttributeRealizationInfo> AttrRealizationList;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            // The array is sized to Count exactly, so CopyTo fills every slot. AttrRealizationList
            // must be set before serializing, because its Count is read here.
            AttributeRealizationInfo[] arr = new AttributeRealizationInfo[AttrRealizationList.Count];
            AttrRealizationList.CopyTo(arr);
            ObjectSerialization.SerializeAttributeRealizationInfoArray(arr, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            AttrRealizationList = new List<AttributeRealizationInfo>(ObjectSerialization.DeserializeAttributeRealizationInfoArray(reader));
        }
    }
}
