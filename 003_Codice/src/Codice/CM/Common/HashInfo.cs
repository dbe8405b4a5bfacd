/*
 * An immutable value that pairs a hash algorithm with hash bytes and compares by algorithm and
 * byte content. Equal values always give equal hash codes, because the code depends only on the
 * bytes.
 */
using System;

using Codice.Utils;

namespace Codice.CM.Common
{
    public readonly struct HashInfo : IEquatable<HashInfo>
    {
        const int HashSeed = -2128831035;
        const int Step = 4;

        public readonly HashAlgorithmType HashAlgorithm;
        
        public ReadOnlySpan<byte> Hash => new ReadOnlySpan<byte>(mHash);
        
        private readonly byte[] mHash;
        /// <summary>
        /// The default struct, whose array is null. IsEmpty and Hash still treat it as zero bytes.
        /// </summary>
        public static readonly HashInfo Empty = new();
        public bool IsEmpty => mHash == null || mHash.Length == 0;

        public HashInfo(HashAlgorithmType hashAlgorithmType, byte[] hash)
        {
            HashAlgorithm = hashAlgorithmType;
            // Null input becomes an empty array, so a constructed value never holds null.
            mHash = hash ?? Array.Empty<byte>();
        }

        public override bool Equals(object obj)
        {
            return obj is HashInfo && Equals((HashInfo)obj);
        }

        public bool Equals(HashInfo other)
        {
            if (other.HashAlgorithm != HashAlgorithm)
                return false;
            
            // When both values share the same array object, the byte comparison is skipped.
            return ReferenceEquals(other.mHash, mHash) 
                || Hash.SequenceEqual(other.Hash);
        }

        public override int GetHashCode()
        {
            ReadOnlySpan<byte> _hash = Hash;

            int result = HashSeed;

            int i = 0;
            // Mixes the bytes four at a time in little-endian order. For a 6-byte hash, bytes 0 to
            // 3 form one chunk, then rem is 2 and bytes 4 and 5 form the tail.
            for (; i + Step <= _hash.Length; i += Step)
            {
                int chunk =
                    _hash[i]
                    | (_hash[i + 1] << 8)
                    | (_hash[i + 2] << 16)
                    | (_hash[i + 3] << 24);

                result = (result ^ chunk) * 16777619;
            }

            // Masking with Step minus one gives the remainder only because Step is a power of two.
            int rem = _hash.Length & (Step - 1);
            switch (rem)
            {
                case 0:
                    return result;
                case 1:
                    return (result ^ _hash[i]) * 16777619;
                case 2:
                    return (result ^ (_hash[i] | (_hash[i + 1] << 8))) * 16777619;
                default:
                    return (result ^ (_hash[i] | (_hash[i + 1] << 8) | (_hash[i + 2] << 16))) * 16777619;
            }
        }
    }
}
