/*
 * Groups the binary formats for security objects. Credentials and single SEIDs are forwarded to
 * SerializedCredentials and SerializedSEID. SEID translation tables and SEID arrays are written as
 * an Int32 count followed by their elements. Each Deserialize method reads back what its Serialize
 * counterpart writes and rejects a negative count.
 */
using System.Collections.Generic;
using System.IO;

namespace Codice.CM.Common.Serialization
{
    public class SerializedSecurityObjectManager
    {
        public static
            void SerializeCredentials(
                Credentials authentication, PlasticBinaryWriter writer)
        {
            SerializedCredentials.Serialize(authentication, writer);
        }

        public static Credentials DeserializeCredentials(PlasticBinaryReader reader)
        {
            return SerializedCredentials.Deserialize(reader);
        }

        public static void SerializeSEID(SEID seid, PlasticBinaryWriter writer)
        {
            SerializedSEID.Serialize(seid, writer);
        }

        public static SEID DeserializeSEID(PlasticBinaryReader reader)
        {
            return SerializedSEID.Deserialize(reader);
        }

        public static
            void SerializeSEIDTranslationTable(
            SEIDTranslationTable table, PlasticBinaryWriter writer)
        {
            // A null table or entry list is written as zero entries, so it reads back as a table
            // whose Entries is an empty array rather than null.
            if (table == null || table.Entries == null)
            {
                writer.WriteInt32(0);
                return;
            }

            writer.WriteInt32(table.Entries.Length);

            for (int i = 0; i < table.Entries.Length; i++ )
            {
                SerializeSEIDTranslationEntry(table.Entries[i], writer);
            }
        }

        public static
            SEIDTranslationTable DeserializeSEIDTranslationTable(
            PlasticBinaryReader reader)
        {
            int numEntries = reader.ReadInt32();

            if (numEntries < 0)
                throw new InvalidDataException(string.Format(
                    "Invalid number of SEID translation entries: {0}", numEntries));

            // A table object is returned even for zero entries.
            SEIDTranslationTable table = new SEIDTranslationTable();
            List<SEIDTranslationEntry> entries = new List<SEIDTranslationEntry>();

            for (int i = 0; i < numEntries; i++)
            {
                entries.Add(DeserializeSEIDTranslationEntry(reader));
            }

            table.Entries = entries.ToArray();

            return table;
        }

        public static
            void SerializeSEIDTranslationEntry(
            SEIDTranslationEntry entry, PlasticBinaryWriter writer)
        {
            // An entry is just two strings, old name then new name, in this fixed order.
            writer.WriteString(entry.OldName);
            writer.WriteString(entry.NewName);
        }

        public static
            SEIDTranslationEntry DeserializeSEIDTranslationEntry(
                PlasticBinaryReader reader)
        {
            SEIDTranslationEntry entry = new SEIDTranslationEntry();
            entry.OldName = reader.ReadString();
            entry.NewName = reader.ReadString();
            return entry;
        }

        public static
            void SerializeSEIDArray(SEID[] seids, PlasticBinaryWriter writer)
        {
            // Null elements go through SerializeSEID's null encoding and read back as null. The
            // layout matches SerializeSeids.SerializeSeidIndexCache, so either array reader
            // accepts it.
            writer.WriteInt32(seids.Length);

            for (int i = 0; i < seids.Length; i++)
            {
                SerializedSecurityObjectManager.SerializeSEID(seids[i], writer);
            }
        }

        public static
            SEID[] DeserializeSEIDArray(PlasticBinaryReader reader)
        {
            int nSEIDs = reader.ReadInt32();

            if (nSEIDs < 0)
                throw new InvalidDataException(string.Format(
                    "Invalid number of SEIDs: {0}", nSEIDs));

            List<SEID> seids = new List<SEID>();

            for (int i = 0; i < nSEIDs; i++)
            {
                seids.Add(SerializedSecurityObjectManager.DeserializeSEID(reader));
            }

            return seids.ToArray();
        }
    }
}
