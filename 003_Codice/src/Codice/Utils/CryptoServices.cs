using System;
using System.IO;
using System.IO.Hashing;
using System.Security.Cryptography;

namespace Codice.Utils
{
    /// <summary>
    /// Content hashes by HashAlgorithmType. GitSha1Oid is the SHA-1 of the git blob header
    /// ("blob &lt;length&gt;\0") followed by the content, so it needs the content length first.
    /// </summary>
    public static class CryptoServices
    {
        public static int GetHashLengthInBytes(HashAlgorithmType hashAlgorithmType)
        {
            switch (hashAlgorithmType)
            {
                case HashAlgorithmType.Md5:
                case HashAlgorithmType.Xxhash128:
                    return 16;
                case HashAlgorithmType.Sha1:
                case HashAlgorithmType.GitSha1Oid:
                    return 20;
                case HashAlgorithmType.Sha256:
                    return 32;
                default:
                    return 0;
            }
        }

        public static IHashingAlgorithm GetHashAlgorithmFromType(HashAlgorithmType hashAlgorithmType)
        {
            switch (hashAlgorithmType)
            {
                case HashAlgorithmType.Md5:
                    return new CryptographicHashingAlgorithm(MD5.Create());
                case HashAlgorithmType.Sha1:
                    return new CryptographicHashingAlgorithm(SHA1.Create());
                case HashAlgorithmType.Sha256:
                    return new CryptographicHashingAlgorithm(SHA256.Create());
                case HashAlgorithmType.Xxhash128:
                    return new XxHash128HashingAlgorithm();
                default:
                    throw new NotSupportedException(
                        "Unsupported hash algorithm type: " + hashAlgorithmType);
            }
        }

        public static IHashingAlgorithm GetHashAlgorithmFromType(
            HashAlgorithmType hashAlgorithmType, long contentLength)
        {
            if (hashAlgorithmType != HashAlgorithmType.GitSha1Oid)
                return GetHashAlgorithmFromType(hashAlgorithmType);

            IHashingAlgorithm result = new CryptographicHashingAlgorithm(SHA1.Create());
            byte[] header = GitBlobHeader.Build(contentLength);
            result.TransformBlock(header, 0, header.Length, null, 0);
            return result;
        }

        public static byte[] ComputeHash(HashAlgorithmType hashAlgorithmType, byte[] data)
        {
            using (IHashingAlgorithm algorithm =
                GetHashAlgorithmFromType(hashAlgorithmType, data.Length))
            {
                algorithm.TransformFinalBlock(data, 0, data.Length);
                return algorithm.Hash;
            }
        }

        public static byte[] ComputeHash(HashAlgorithmType hashAlgorithmType, Stream stream)
        {
            using (IHashingAlgorithm algorithm =
                GetHashAlgorithmFromType(hashAlgorithmType, stream.Length - stream.Position))
            {
                byte[] buffer = new byte[64 * 1024];
                int read;

                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                    algorithm.TransformBlock(buffer, 0, read, null, 0);

                algorithm.TransformFinalBlock(buffer, 0, 0);
                return algorithm.Hash;
            }
        }

        class XxHash128HashingAlgorithm : IHashingAlgorithm
        {
            public byte[] Hash { get { return mHash; } }

            public int TransformBlock(byte[] inputBuffer, int inputOffset, int inputCount,
                byte[] outputBuffer, int outputOffset)
            {
                mXxHash.Append(new ReadOnlySpan<byte>(inputBuffer, inputOffset, inputCount));

                if (outputBuffer != null)
                    Buffer.BlockCopy(inputBuffer, inputOffset, outputBuffer, outputOffset, inputCount);

                return inputCount;
            }

            public byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount)
            {
                mXxHash.Append(new ReadOnlySpan<byte>(inputBuffer, inputOffset, inputCount));
                mHash = mXxHash.GetCurrentHash();

                byte[] result = new byte[inputCount];
                Buffer.BlockCopy(inputBuffer, inputOffset, result, 0, inputCount);
                return result;
            }

            public void Dispose()
            {
            }

            readonly XxHash128 mXxHash = new XxHash128();
            byte[] mHash;
        }
    }
}
