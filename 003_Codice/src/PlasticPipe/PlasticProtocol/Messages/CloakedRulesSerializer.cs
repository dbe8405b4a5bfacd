/*
 * Writes a list of cloaked rule strings as an Int32 count followed by each string, and reads the
 * same layout back into a new list.
 */
using System.Collections.Generic;

using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    internal static class CloakedRulesSerializer
    {
        internal static void SerializeCloakedRules(List<string> cloakedRules, 
            PlasticBinaryWriter writer)
        {
            writer.WriteInt32(cloakedRules.Count);
            foreach (string cloakedRule in cloakedRules)
                writer.WriteString(cloakedRule);
        }

        internal static List<string> DeserializeCloakedRules(PlasticBinaryReader reader)
        {
            // A count of zero or less yields an empty list, since the loop body never runs.
            int count = reader.ReadInt32();
            List<string> cloakedRules = new List<string>();
            for (int i = 0; i < count; i++)
            {
                cloakedRules.Add(reader.ReadString());
            }
            return cloakedRules;
        }
    }
}
