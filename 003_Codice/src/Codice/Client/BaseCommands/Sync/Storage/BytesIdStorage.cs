/*
 * Maps raw SHA byte arrays to integer ids on disk by wrapping a KeyValueStorage and supplying its
 * record format, page choice and key equality. Each record is the key bytes followed by a 32-bit
 * id. The page is picked from the first two key bytes, and keys compare by content with a
 * MurmurHash2 hash, so two distinct arrays holding the same bytes find the same cache entry.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common.Serialization;

namespace Codice.Client.BaseCommands.Sync.Storage
{
    internal class BytesIdStorage
    {
        internal BytesIdStorage(
            string folder,
            int numberOfPages)
        {
            mKeyValueStorage = new KeyValueStorage<byte[], int>(
                folder, new ShaIdOperations(), numberOfPages);
        }

        internal bool Get(byte[] key, out int value)
        {
            return mKeyValueStorage.Get(key, out value);
        }

        internal void Set(byte[] key, int value)
        {
            mKeyValueStorage.Set(key, value);
        }

        internal void FlushCaches()
        {
            mKeyValueStorage.FlushCaches();
        }

        internal bool Contains(byte[] shaBytes)
        {
            return mKeyValueStorage.Contains(shaBytes);
        }

        class ShaIdOperations : KeyValueStorage<byte[], int>.ITypeOperations
        {
            public void Write(PlasticBinaryWriter writer, byte[] key, int value)
            {
                // Key bytes go first and the id second, the order Read consumes them in.
                writer.WriteBytes(key);
                writer.WriteInt32(value);
            }

            public byte[] Read(BinaryReader reader, out int value)
            {
                // Keys are read with a fixed length; written keys must be RAW_SIZE bytes to
                // keep records aligned.
                byte[] key = reader.ReadBytes(ShaConverter.RAW_SIZE);
                value = reader.ReadInt32();
                return key;
            }

            /// <summary>
            /// The first byte is the low half and the second the high half, so bytes 0x34, 0x12
            /// give 0x1234 = 4660, which KeyValueStorage then reduces modulo its page count; a key
            /// shorter than two bytes throws here.
            /// </summary>
            public ushort GetPageNumber(byte[] key)
            {
                // first 2 bytes of the Git SHA
                return (ushort)(key[0] + (key[1] << 8));
            }

            public IEqualityComparer<byte[]> GetComparer()
            {
                return new ByteArrayComparer();
            }
        }

        class ByteArrayComparer : IEqualityComparer<byte[]>
        {
            public bool Equals(byte[] left, byte[] right)
            {
                // Two nulls are equal; a null against an array is not.
                if (left == null || right == null)
                    return left == right;

                if (left.Length != right.Length)
                    return false;

                for (int i = 0; i < left.Length; i++)
                {
                    if (left[i] != right[i])
                        return false;
                }
                return true;
            }

            public int GetHashCode(byte[] key)
            {
                // The hash is computed from the contents, so arrays that Equals treats as equal
                // land in the same bucket.
                return (int)MurmurHash2.Hash(key);
            }
        }

        KeyValueStorage<byte[], int> mKeyValueStorage;
    }
}
