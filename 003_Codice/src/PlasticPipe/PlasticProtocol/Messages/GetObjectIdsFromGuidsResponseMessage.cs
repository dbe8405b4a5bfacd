/*
 * Returns a list of 64-bit ids with the same scheme as the GUID request: version zero holds one
 * Int64 and no count, and version one holds an Int32 count followed by that many Int64 values.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetObjectIdsFromGuidsResponseMessage : INetworkMessage
    {
        public List<long> Ids;

        public byte Version = (byte)MethodVersionVersion.One;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializeIds(Ids, Version, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZeroOrOne(reader);
            Ids = DeserializeIds(reader, Version);
        }

        static void SerializeIds(List<long> ids, byte version, PlasticBinaryWriter writer)
        {
            if (version == (byte)MethodVersionVersion.Zero)
            {
                // Version zero can encode only one id, so only ids[0] is written.
                CmAssert.AssertTrue(ids.Count == 1);
                writer.WriteInt64(ids[0]);
                return;
            }

            // Example: ids [5, 9] at version one write the count 2, then 5, then 9.
            writer.WriteInt32(ids.Count);
            for (int i = 0; i < ids.Count; i++)
                writer.WriteInt64(ids[i]);
        }

        static List<long> DeserializeIds(PlasticBinaryReader reader, byte version)
        {
            // For version zero the count is implied as 1.
            int total = version == (byte)MethodVersionVersion.Zero ?
                1 : reader.ReadInt32();
            // A negative count throws InvalidDataException, and a zero count gives an empty list.
            if (total < 0)
                throw new System.IO.InvalidDataException("Invalid id count: " + total);
            List<long> result = new List<long>();
            for (int i = 0; i < total; i++)
                result.Add(reader.ReadInt64());

            return result;
        }
    }
}
