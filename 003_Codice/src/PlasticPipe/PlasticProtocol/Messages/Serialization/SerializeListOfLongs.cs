/*
 * Writes a list of longs as a 32-bit count followed by each value, using a count of -1 for a null
 * list so the reader can return null, while an empty list writes 0 and reads back as an empty,
 * non-null list.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages.Serialization
{
    internal static class SerializeListOfLongs
    {
        internal static void Serialize(
            List<long> list,
            PlasticBinaryWriter writer)
        {
            if (list == null)
            {
                writer.WriteInt32(-1);
                return;
            }

            writer.WriteInt32(list.Count);

            foreach (long item in list)
                writer.WriteInt64(item);
        }

        internal static List<long> Deserialize(
            PlasticBinaryReader reader)
        {
            int count = reader.ReadInt32();

            if (count == -1)
                return null;

            List<long> list = new List<long>();

            for (int i = 0; i < count; i++)
                list.Add(reader.ReadInt64());

            return list;
        }
    }
}
