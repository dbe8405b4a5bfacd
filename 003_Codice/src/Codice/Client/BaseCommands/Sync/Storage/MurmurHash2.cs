/*
 * Computes a 32-bit hash over a byte array with a fixed seed, mixing four bytes at a time, then
 * any one to three leftover bytes, then a final round of shifts and multiplies. An empty array
 * hashes to 0.
 */
using System;

namespace Codice.Client.BaseCommands.Sync.Storage
{
    public static class MurmurHash2
    {
        const UInt32 m = 0x5bd1e995;
        const Int32 r = 24;

        public static UInt32 Hash(byte[] data)
        {
            return Hash(data, 0xc58f1a7b);
        }

        private static UInt32 Hash(byte[] data, UInt32 seed)
        {
            Int32 length = data.Length;
            if (length == 0)
                return 0;

            UInt32 h = seed ^ (UInt32)length;
            int currentIndex = 0;
            while (length >= 4)
            {
                // Each block is read little-endian: bytes 01, 02, 03, 04 form 0x04030201.
                UInt32 k = (UInt32)((data[currentIndex++] | data[currentIndex++] << 8 | data[currentIndex++] << 16) | data[currentIndex++] << 24);
                k *= m;
                k = k ^ (k >> r);
                k *= m;

                h *= m;
                h = h ^ k;
                length -= 4;
            }
            // The tail holds length modulo 4 bytes; a 20-byte array leaves none, a 7-byte array
            // leaves 3.
            switch (length)
            {
                case 3:
                    h ^= (UInt16)(data[currentIndex++] | data[currentIndex++] << 8);
                    h ^= (UInt32)data[currentIndex] << 16;
                    h *= m;
                    break;
                case 2:
                    h ^= (UInt16)(data[currentIndex++] | data[currentIndex] << 8);
                    h *= m;
                    break;
                case 1:
                    h ^= data[currentIndex];
                    h *= m;
                    break;
            }

            h ^= h >> 13;
            h *= m;
            h ^= h >> 15;

            return h;
        }
    }
}
