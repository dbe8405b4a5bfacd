/*
 * Maps integer ids to raw SHA bytes on disk by wrapping a KeyValueStorage and supplying its record
 * format and page choice. Keys use default int equality because the comparer returned is null.
 * GetAllMappings loads every page file and hands back the live cache dictionary itself.
 */
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common.Serialization;

namespace Codice.Client.BaseCommands.Sync.Storage
{
    internal class IntBytesStorage
    {
        internal int CacheCount { get { return mKeyValueStorage.CacheCount; } }

        internal IntBytesStorage(string folder, int numberOfPages)
        {
            mKeyValueStorage = new KeyValueStorage<int, byte[]>(
                folder, new IdShaOperations(), numberOfPages);
        }

        internal bool Get(int key, out byte[] value)
        {
            return mKeyValueStorage.Get(key, out value);
        }

        internal void Set(int key, byte[] value)
        {
            mKeyValueStorage.Set(key, value);
        }

        internal void FlushCaches()
        {
            mKeyValueStorage.FlushCaches();
        }

        internal Dictionary<int, byte[]> GetAllMappings()
        {
            mKeyValueStorage.LoadAll();
            return mKeyValueStorage.GetInternalCache();
        }

        class IdShaOperations : KeyValueStorage<int, byte[]>.ITypeOperations
        {
            public void Write(PlasticBinaryWriter writer, int key, byte[] value)
            {
                // Id first, then the value bytes, the order Read expects.
                writer.WriteInt32(key);
                writer.WriteBytes(value);
            }

            public int Read(BinaryReader reader, out byte[] value)
            {
                int key = reader.ReadInt32();
                // Values are read with a fixed length, so every written value must be exactly
                // RAW_SIZE bytes or later records misalign.
                value = reader.ReadBytes(ShaConverter.RAW_SIZE);
                return key;
            }

            public ushort GetPageNumber(int key)
            {
                // An int hashes to itself, so the cast keeps its low 16 bits: id 70000 gives 4464,
                // which modulo 5000 pages stays page 4464.
                return (ushort)key.GetHashCode();
            }

            public IEqualityComparer<int> GetComparer()
            {
                return null;
            }
        }

        KeyValueStorage<int, byte[]> mKeyValueStorage;
    }
}
