/*
 * Writes and reads a pair collection in a versioned binary format: one version byte, then a
 * location table, then a count-prefixed list of pairs. SerializeToStream writes one page of pairs,
 * starting at startIndex and holding as many as fit in maxBytes. It reports how many it wrote so
 * the caller can continue in the next file. DeserializeFromStream reads the version byte, rejects
 * any version other than 1, and rebuilds the collection through BuildFromData. Every page repeats
 * the full location table, so each file can be read on its own.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

using VcsTray.Vfs.Ml;

namespace VcsTray.Vfs.Ml
{
    internal static class BindedItemsSerialization
    {
        private const int CURRENT_VERSION = 1;

        internal static void SerializeToStream(
            Stream st,
            BindedItemsCollection items,
            ulong maxBytes,
            int startIndex,
            out int serializedEntries)
        {
            PlasticBinaryWriter writer = new PlasticBinaryWriter(st);

            // The version byte goes first so that a reader can choose a format before reading
            // anything else.
            writer.WriteByte(CURRENT_VERSION);

            Serialize.Version_1(
                writer,
                items,
                maxBytes,
                startIndex,
                out serializedEntries);
        }

        internal static BindedItemsCollection DeserializeFromStream(Stream st)
        {
            PlasticBinaryReader reader = new PlasticBinaryReader(st);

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
                PlasticBinaryWriter writer,
                BindedItemsCollection collection,
                ulong maxBytes,
                int startIndex,
                out int serializedEntries)
            {
                ItemLocation[] itemLocations = collection.GetItemLocations();
                List<BindedItems> bindedItems = collection.GetBindedItems();

                // A start index at or past the end means there is nothing to page. This check also
                // throws for an empty collection.
                if (bindedItems.Count <= startIndex)
                {
                    throw new IndexOutOfRangeException(
                        string.Format(
                            "The start index '{0}' is beyond the list of binded items (count: {1})",
                            startIndex,
                            bindedItems.Count));
                }

                // Pair entries store location indices as single bytes, so the table length must
                // also fit in one byte.
                if (itemLocations.Length > byte.MaxValue)
                {
                    throw new InvalidOperationException(
                        string.Format(
                            "Cannot serialize {0} item locations, the max allowed is {1}.",
                            itemLocations.Length,
                            byte.MaxValue));
                }

                writer.WriteByte((byte)itemLocations.Length);

                foreach (ItemLocation location in itemLocations)
                {
                    writer.WriteUInt32(location.RepId.Id);
                    writer.WriteUInt32(location.RepId.DeprecatedModuleId);
                    writer.WriteString(location.Server);
                }

                // These four bytes stand for the int32 pair count written after the table. They
                // are counted before the count is written so that the budget covers it.
                ulong reservedForSize = 4; // bindedItems.Count
                ulong bytesBeforeBindings = (ulong)writer.GetWrittenBytes() + reservedForSize;

                if (bytesBeforeBindings > maxBytes)
                    throw new NotSupportedException("No space for bindings after the table.");

                // Each pair takes 10 bytes: a byte and a uint32 for each side. For example, with
                // maxBytes 4194304 and 104 bytes used before the pairs, 4194200 / 10 gives room
                // for 419420 pairs.
                ulong bytesLeft = maxBytes - bytesBeforeBindings;

                int maxBindedItems = bindedItems.Count - startIndex;
                // Takes the smaller of two numbers: the pairs left after startIndex and the pairs
                // that fit in the remaining bytes.
                int bindedItemsToSave = Math.Min(maxBindedItems, (int)(bytesLeft / 10));

                if (bindedItemsToSave == 0)
                    throw new NotSupportedException("No space for bindings after the table.");

                writer.WriteInt32(bindedItemsToSave);

                for (int i = 0; i < bindedItemsToSave; i++)
                {
                    BindedItems bi = bindedItems[i + startIndex];
                    writer.WriteByte(bi.MainItem.LocationIndex);
                    writer.WriteUInt32(bi.MainItem.ItemId);
                    writer.WriteByte(bi.TiedItem.LocationIndex);
                    writer.WriteUInt32(bi.TiedItem.ItemId);
                }

                // A final check that the written output stayed within the limit.
                if ((ulong)writer.GetWrittenBytes() > maxBytes)
                    throw new InvalidOperationException("The serialized bindings file is greater than the size limit.");

                serializedEntries = bindedItemsToSave;
            }
        }

        private static class Deserialize
        {
            internal static BindedItemsCollection Version_1(PlasticBinaryReader reader)
            {
                // This layout must mirror Serialize.Version_1: a location count byte, then two
                // uint32 values and a string for each location.
                int itemLocationsCount = reader.ReadByte();

                List<ItemLocation> itemLocations = new List<ItemLocation>(itemLocationsCount);
                for (int i = 0; i < itemLocationsCount; i++)
                {
                    uint repId = reader.ReadUInt32();
                    uint deprecatedModuleId = reader.ReadUInt32();
                    string server = reader.ReadString();

                    itemLocations.Add(new ItemLocation(
                        new RepId(repId, deprecatedModuleId),
                        server));
                }

                int bindedItemsLength = reader.ReadInt32();

                if (bindedItemsLength < 0)
                {
                    throw new InvalidDataException(
                        string.Format("Invalid binded items count {0}", bindedItemsLength));
                }

                // The initial capacity is capped at the number of 10-byte pairs that a bindings
                // file of MaxBindingsFileSize can hold. This stops a large count read from the
                // stream from allocating a huge list up front.
                List<BindedItems> bindings = new List<BindedItems>(
                    Math.Min(bindedItemsLength, GenerateMlBindings.MaxBindingsFileSize / 10));
                for (int i = 0; i < bindedItemsLength; i++)
                {
                    byte mainItemLocationIndex = reader.ReadByte();
                    uint mainItemId = reader.ReadUInt32();
                    byte tiedItemLocationIndex = reader.ReadByte();
                    uint tiedItemId = reader.ReadUInt32();

                    // Both indices must refer to entries in the table read above; otherwise the
                    // data is rejected.
                    CheckLocationIndex(mainItemLocationIndex, itemLocationsCount);
                    CheckLocationIndex(tiedItemLocationIndex, itemLocationsCount);

                    BindedItems bindedItems = new BindedItems(
                        mainItemLocationIndex,
                        mainItemId,
                        tiedItemLocationIndex,
                        tiedItemId);

                    bindings.Add(bindedItems);
                }

                return BindedItemsCollection.BuildFromData(
                    itemLocations,
                    bindings);
            }

            private static void CheckLocationIndex(byte locationIndex, int itemLocationsCount)
            {
                if (locationIndex >= itemLocationsCount)
                {
                    throw new InvalidDataException(
                        string.Format(
                            "Item location index {0} is out of range (count: {1})",
                            locationIndex,
                            itemLocationsCount));
                }
            }
        }
    }
}
