/*
 * Writes and reads a HashInfo in one of two forms chosen by the UseBinary flag. One is a Base64
 * string that accepts only MD5, SHA-1 or None; the other is a binary record of an algorithm byte,
 * a length byte and the hash bytes, which can carry newer algorithms. Deserialize picks the form
 * only from its options, so the reader needs the same UseBinary setting as the writer. The Fail
 * flags only restrict the binary writer. Both directions check a non-empty hash's length against
 * CryptoServices.GetHashLengthInBytes for its algorithm.
 */
using System;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

using Codice.CM.Common.Serialization;
using Codice.Utils;

namespace Codice.CM.Common
{
    public static class SerializeHashInfo
    {
        [Flags]
        public enum Options
        {
            None = 0,
            UseBinary = 1,
            FailIfXxHash128OrNewer = 2,
            FailIfSha256OrNewer = 4,

            // Names the protocol messages use for the same forms: the Base64 string form, the
            // binary form, and the legacy (MD5 or SHA-1 only) hashes of older peers.
            String = None,
            UseText = None,
            CalculateString = None,
            Binary = UseBinary,
            BinaryHash = UseBinary,
            ForceHashV1 = FailIfXxHash128OrNewer,

            // Names the tray's workspace content file (001 Node.cs) uses: contents up to
            // version 3 stored the string form, later ones the binary form that carries the
            // hash algorithm byte.
            Default = None,
            ExtendedRevisionType = UseBinary
        }

        public static void Serialize(HashInfo hashInfo, Options options, PlasticBinaryWriter writer)
        {
            if (options.HasFlag(Options.UseBinary))
            {
                SerializeAsBinary(hashInfo, options, writer);
                return;
            }

            SerializeAsString(hashInfo, writer);
        }

        public static HashInfo Deserialize(Options options, PlasticBinaryReader reader)
        {
            return options.HasFlag(Options.UseBinary) ?
                DeserializeFromBinary(reader) : DeserializeFromString(reader);
        }

        static void SerializeAsBinary(
            HashInfo hashInfo, Options options, PlasticBinaryWriter writer)
        {
            // FailIfXxHash128OrNewer narrows the binary form to MD5, SHA-1 or None, the same rule
            // the string form always applies.
            if (options.HasFlag(Options.FailIfXxHash128OrNewer))
            {
                CheckLegacyHashAlgorithm(hashInfo.HashAlgorithm);
            }

            // FailIfSha256OrNewer compares numeric values: anything above XxHash128 throws, while
            // XxHash128 itself and every lower value pass.
            if (options.HasFlag(Options.FailIfSha256OrNewer) &&
                (int)hashInfo.HashAlgorithm > (int)HashAlgorithmType.XxHash128)
            {
                throw new InvalidOperationException(
                    $"Unsupported hash algorithm type: {hashInfo.HashAlgorithm}");
            }

            CheckHashLengthToSerialize(hashInfo);

            // An empty hash writes length 0 and no bytes, which DeserializeFromBinary maps back to
            // an empty HashInfo of the same algorithm.
            writer.WriteByte((byte)hashInfo.HashAlgorithm);
            writer.WriteByte((byte)hashInfo.Hash.Length);
            writer.WriteBytes(hashInfo.Hash);
        }

        static void SerializeAsString(HashInfo hashInfo, PlasticBinaryWriter writer)
        {
            CheckLegacyHashAlgorithm(hashInfo.HashAlgorithm);
            CheckHashLengthToSerialize(hashInfo);

            // An empty hash becomes an empty string, and the reader turns that into an empty MD5
            // or SHA-1 HashInfo. In this form the algorithm of an empty hash is not kept.
            string data = hashInfo.IsEmpty ? string.Empty :
                System.Convert.ToBase64String(hashInfo.Hash);
            writer.WriteString(data);
        }

        static HashInfo DeserializeFromBinary(PlasticBinaryReader reader)
        {
            byte hashTypeValue = reader.ReadByte();
            HashAlgorithmType hashType = (HashAlgorithmType)hashTypeValue;
            // A value above MAX_KNOWN_HASH_ALGORITHM_TYPE, that is 6 or more, throws before the
            // length byte is read.
            if (hashTypeValue > MAX_KNOWN_HASH_ALGORITHM_TYPE)
            {
                throw new CmException("UNKNOWN_HASH_ALGORITHM_TYPE", hashTypeValue);
            }

            byte hashLength = reader.ReadByte();
            // A zero length skips CheckHashLength, so any known algorithm may arrive empty.
            if (hashLength == 0)
                return new HashInfo(hashType, new byte[0]);

            CheckHashLength(hashType, hashLength);
            byte[] hash = reader.ReadBytes(hashLength);

            return new HashInfo(hashType, hash);
        }

        static HashInfo DeserializeFromString(PlasticBinaryReader reader)
        {
            string data = reader.ReadString();
            if (string.IsNullOrEmpty(data))
            {
                // With no data the algorithm cannot be inferred, so it is SHA-1 when
                // CryptoConfig.AllowOnlyFipsAlgorithms is set and MD5 otherwise.
                return new HashInfo(CryptoConfig.AllowOnlyFipsAlgorithms ?
                    HashAlgorithmType.Sha1 : HashAlgorithmType.Md5,
                    new byte[0]);
            }

            byte[] hash = System.Convert.FromBase64String(data);
            // The algorithm is inferred from length alone: 16 bytes means MD5, and any other
            // length is labelled SHA-1. The length check that follows then throws
            // INVALID_HASH_LENGTH if the size does not match SHA-1's length.
            HashAlgorithmType hashType = hash.Length == 16 ?
                HashAlgorithmType.Md5 : HashAlgorithmType.Sha1;

            CheckHashLength(hashType, hash.Length);
            return new HashInfo(hashType, hash);
        }

        static void CheckHashLength(HashAlgorithmType hashType, int hashLength)
        {
            if (hashLength == CryptoServices.GetHashLengthInBytes(hashType))
                return;

            throw new CmException("INVALID_HASH_LENGTH", hashLength, hashType);
        }

        static void CheckHashLengthToSerialize(HashInfo hashInfo)
        {
            if (hashInfo.IsEmpty)
                return;

            if (hashInfo.Hash.Length ==
                CryptoServices.GetHashLengthInBytes(hashInfo.HashAlgorithm))
                return;

            throw new InvalidOperationException("Invalid hash length "
                + $"{hashInfo.Hash.Length} for hash algorithm type: {hashInfo.HashAlgorithm}");
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        static void CheckLegacyHashAlgorithm(HashAlgorithmType hashAlgorithmType)
        {
            if (hashAlgorithmType != HashAlgorithmType.Md5 &&
                hashAlgorithmType != HashAlgorithmType.Sha1 &&
                hashAlgorithmType != HashAlgorithmType.None)
            {
                throw new InvalidOperationException(
                    $"Unsupported hash algorithm type: {hashAlgorithmType}");
            }
        }

        const byte MAX_KNOWN_HASH_ALGORITHM_TYPE = 5;
    }
}
