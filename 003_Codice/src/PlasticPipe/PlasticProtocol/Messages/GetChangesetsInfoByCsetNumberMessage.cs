/*
 * Requests changeset info by number for one repository. The repository id comes first, then a
 * count, then each number as a 64-bit value.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    class GetChangesetsInfoByCsetNumberMessage : INetworkMessage
    {
        public GetChangesetsInfoByCsetNumberMessage()
        {
        }

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            // For example, numbers 10 and 12 are written as 2, 10, 12; an empty list writes only
            // 0.
            writer.WriteInt32(CsetNumbers.Count);

            for(int i = 0; i < CsetNumbers.Count; ++i)
                writer.WriteInt64(CsetNumbers[i]);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            int numCSets = reader.ReadInt32();
            // A negative count from the stream throws before the list is created; zero leaves an
            // empty list.
            if (numCSets < 0)
                throw new ArgumentOutOfRangeException("numCSets");
            CsetNumbers = new List<long>();

            for(int i = 0; i < numCSets; ++i)
                CsetNumbers.Add(reader.ReadInt64());
        }

        internal byte Version = 0;

        internal RepId RepId;
        internal List<long> CsetNumbers;
    }
}
