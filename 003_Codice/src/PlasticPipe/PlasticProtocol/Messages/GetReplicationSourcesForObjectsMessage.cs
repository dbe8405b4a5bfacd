/*
 * Sends a repository id and a list of object ids as a count followed by that many 64-bit values.
 * Deserialize always yields a List<long>, which is empty when the count is zero.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetReplicationSourcesForObjectsMessage : INetworkMessage
    {
        public byte Version = 0;
        public RepId RepId;
        /// <summary>
        /// Typed as a non-generic IList, so Serialize casts each element to long. Elements must be
        /// boxed long values, since unboxing to long fails for any other boxed type, such as an
        /// int.
        /// </summary>
        public IList ObjIds;

        public GetReplicationSourcesForObjectsMessage()
        {
        }

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);

            // A null list is sent as a count of 0, so the receiver gets an empty list rather than
            // null.
            if (ObjIds == null)
            {
                writer.WriteInt32(0);
                return;
            }

            writer.WriteInt32(ObjIds.Count);

            for (int i = 0; i < ObjIds.Count; i++)
                writer.WriteInt64((long)ObjIds[i]);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);

            int count = reader.ReadInt32();

            if (count == 0)
            {
                ObjIds = new List<long>();
                return;
            }

            List<long> objIds = new List<long>();

            for (int i = 0; i < count; i++)
                objIds.Add(reader.ReadInt64());

            ObjIds = objIds;
        }
    }
}
