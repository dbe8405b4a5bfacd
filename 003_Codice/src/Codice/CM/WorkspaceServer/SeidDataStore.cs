/*
 * Writes the owner SEID table as an Int16 count followed by each entry's data string and group
 * flag, and reads it back into a list in the same order. The order matters because revision
 * records refer to owners by their position in this list.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace Codice.CM.WorkspaceServer
{
    public static class SeidDataStore
    {
        public static void WriteSeids(PlasticBinaryWriter writer, List<SEID> seids)
        {
            writer.WriteInt16((short)seids.Count);
            foreach (SEID seid in seids)
            {
                writer.WriteString(seid.Data);
                writer.WriteBool(seid.IsGroup);
            }
        }

        public static List<SEID> ReadSeids(PlasticBinaryReader reader)
        {
            short count = reader.ReadInt16();
            List<SEID> seids = new List<SEID>(count);
            for (short i = 0; i < count; i++)
            {
                string data = reader.ReadString();
                bool bIsGroup = reader.ReadBoolean();
                seids.Add(new SEID(data, bIsGroup));
            }
            return seids;
        }
    }
}
