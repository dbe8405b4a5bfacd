/*
 * Writes and reads a FileIndex in a versioned binary format. The format is a version byte, then
 * the location table (a one-byte count and, for each location, the repository id, module id and
 * server), then an int32 item count and five bytes per item. Items are written in index order and
 * read back in that order. Because CreateFromItems numbers items as it adds them, the indices
 * after loading match those before saving. Only version 1 is read; any other version throws
 * NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace VcsTray.Vfs.Ml
{
    internal static class FileIndexSerialization
    {
        private const int CURRENT_VERSION = 1;

        internal static void SerializeToStream(Stream stream, FileIndex fileIndex)
        {
            PlasticBinaryWriter writer = new PlasticBinaryWriter(stream);

            writer.WriteByte(CURRENT_VERSION);
            Serialize.Version_1(writer, fileIndex);
        }

        internal static FileIndex DeserializeFromStream(Stream stream)
        {
            PlasticBinaryReader reader = new PlasticBinaryReader(stream);

            byte version = reader.ReadByte();
            switch (version)
            {
                case CURRENT_VERSION:
                    return Deserialize.Version_1(reader);
                default:
                    throw new NotSupportedException(
                        string.Format("Can't deserialize version {0}", version));
            }
        }

        private static class Serialize
        {
            internal static void Version_1(
                PlasticBinaryWriter writer, FileIndex fileIndex)
            {
                ItemLocation[] itemLocations = fileIndex.GetItemLocations();

                // The count is stored as one byte, which matches the byte location index in each
                // item.
                writer.WriteByte((byte)itemLocations.Length);

                foreach (ItemLocation location in itemLocations)
                {
                    writer.WriteUInt32(location.RepId.Id);
                    writer.WriteUInt32(location.RepId.DeprecatedModuleId);
                    writer.WriteString(location.Server);
                }

                List<Item> items = fileIndex.GetItems();

                writer.WriteInt32(items.Count);

                foreach (Item item in items)
                {
                    // Each item takes five bytes: the location index, then the id.
                    writer.WriteByte(item.LocationIndex);
                    writer.WriteUInt32(item.ItemId);
                }
            }
        }

        private static class Deserialize
        {
            internal static FileIndex Version_1(PlasticBinaryReader reader)
            {
                int itemLocationsCount = reader.ReadByte();

                ItemLocation[] itemLocations = new ItemLocation[itemLocationsCount];
                for (int i = 0; i < itemLocationsCount; i++)
                {
                    uint repId = reader.ReadUInt32();
                    uint deprecatedModuleId = reader.ReadUInt32();
                    string server = reader.ReadString();

                    itemLocations[i] = new ItemLocation(new RepId(repId, deprecatedModuleId),
                        server);
                }

                // A negative count read here makes the array allocation throw.
                int itemsCount = reader.ReadInt32();

                Item[] items = new Item[itemsCount];
                for (int i = 0; i < itemsCount; i++)
                {
                    byte locationIndex = reader.ReadByte();
                    uint itemId = reader.ReadUInt32();

                    items[i] = new Item(locationIndex, itemId);
                }

                return FileIndex.CreateFromItems(itemLocations, items);
            }
        }
    }
}
