/*
 * Writes a list of SEIDs as a 32-bit count followed by each SEID in full, with -1 for a null list
 * so Deserialize returns null, while an empty list writes 0 and reads back as an empty list.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages.Serialization
{
    internal static class SerializeListOfSeids
    {
        internal static void Serialize(
            List<SEID> seids,
            PlasticBinaryWriter writer)
        {
            if (seids == null)
            {
                writer.WriteInt32(-1);
                return;
            }

            writer.WriteInt32(seids.Count);

            // Each SEID is written whole rather than as an index into a shared table, so a
            // repeated SEID is written again in full.
            foreach (SEID seid in seids)
                SerializedSecurityObjectManager.SerializeSEID(seid, writer);
        }

        internal static List<SEID> Deserialize(
            PlasticBinaryReader reader)
        {
            int count = reader.ReadInt32();

            if (count == -1)
                return null;

            List<SEID> seids = new List<SEID>();

            for (int i = 0; i < count; i++)
                seids.Add(SerializedSecurityObjectManager.DeserializeSEID(reader));

            return seids;
        }
    }
}
