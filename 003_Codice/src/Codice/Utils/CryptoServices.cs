/*
 * Chooses and runs hash algorithms by HashAlgorithmType, and turns passwords into reversible
 * ciphered text or one-way hex digests. The factories return IHashingAlgorithm objects, which
 * ComputeHash feeds block by block and finishes with a final block before reading Hash. GitSha1Oid
 * is primed with its header by the overload that takes a length. Both cipher directions get their
 * AES instance from CreatePasswordAes, so they share one fixed key.
 */
using System;
using System.IO;
using System.IO.Hashing;
using System.Security.Cryptography;
using System.Text;

namespace Codice.Utils
{
    /// <summary>
    /// Content hashes by HashAlgorithmType. GitSha1Oid is the SHA-1 of the git blob header
    /// ("blob &lt;length&gt;\0") followed by the content, so it needs the content length first.
    /// Passwords kept in configuration files are ciphered with AES (a random IV ahead of the
    /// ciphertext, in base64); the "|SoC|" form is the same cipher behind that prefix.
    /// </summary>
    public static class CryptoServices
    {
        /// <summary>
        /// Returns 0 for None, Unassigned and any value without a case. Enum aliases share their
        /// target's value, so they land in the same case.
        /// </summary>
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

        /// <summary>
        /// GitSha1Oid falls to the default and throws here, because its header needs the content
        /// length; use the overload that takes it.
        /// </summary>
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
            // Feeding the header with no output buffer starts the hash. contentLength must equal
            // the number of bytes fed afterwards, or the header states a wrong length.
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

                // An empty final block ends the hash after the loop has fed every chunk.
                algorithm.TransformFinalBlock(buffer, 0, 0);
                return algorithm.Hash;
            }
        }

        public static string GetCipherPassword(string password)
        {
            using (Aes aes = CreatePasswordAes())
            {
                byte[] clear = Encoding.UTF8.GetBytes(password);
                // EncryptCbc pads with PKCS7, so the ciphertext grows to the next multiple of 16
                // bytes. A 3-byte password gives 16 bytes; with the 16-byte IV ahead, that is 32
                // bytes, or 44 base64 characters.
                byte[] cipher = aes.EncryptCbc(clear, aes.IV);

                byte[] result = new byte[aes.IV.Length + cipher.Length];
                Buffer.BlockCopy(aes.IV, 0, result, 0, aes.IV.Length);
                Buffer.BlockCopy(cipher, 0, result, aes.IV.Length, cipher.Length);
                return Convert.ToBase64String(result);
            }
        }

        public static string GetClearPassword(string cipherPassword)
        {
            byte[] data = Convert.FromBase64String(cipherPassword);

            using (Aes aes = CreatePasswordAes())
            {
                // BlockSize is 128 bits, so the first 16 bytes are the IV and the rest is the
                // ciphertext.
                int ivLength = aes.BlockSize / 8;
                byte[] iv = new byte[ivLength];
                Buffer.BlockCopy(data, 0, iv, 0, ivLength);

                return Encoding.UTF8.GetString(aes.DecryptCbc(
                    new ReadOnlySpan<byte>(data, ivLength, data.Length - ivLength), iv));
            }
        }

        public static string GetEncryptedPassword(string password)
        {
            return SERVER_OBFUSCATED_PREFIX + GetCipherPassword(password);
        }

        /// <summary>
        /// Returns an empty string when the text is not a ciphered password.
        /// </summary>
        public static string GetDecryptedPassword(string encryptedPassword)
        {
            // The prefix is optional here, so both the plain ciphered form and the prefixed form
            // decode.
            if (encryptedPassword.StartsWith(SERVER_OBFUSCATED_PREFIX, StringComparison.Ordinal))
                encryptedPassword = encryptedPassword.Substring(SERVER_OBFUSCATED_PREFIX.Length);

            try
            {
                return GetClearPassword(encryptedPassword);
            }
            catch (Exception ex) when (ex is FormatException || ex is CryptographicException
                || ex is ArgumentException)
            {
                // Bad base64 gives FormatException, input shorter than the IV gives
                // ArgumentException, and a wrong key or padding gives CryptographicException.
                // These become "", while other exceptions pass through.
                return string.Empty;
            }
        }

        public static string GetOneWayCipherPassword(string password)
        {
            return GetOneWayCipherPassword(password, false);
        }

        public static string GetOneWayCipherPassword(string password, bool bFIPSCompliant)
        {
            byte[] clear = Encoding.UTF8.GetBytes(password);
            // Without the FIPS flag the digest is MD5 (32 hex characters); with it, SHA-256 (64).
            // The two never match for the same password.
            byte[] hash = bFIPSCompliant ? SHA256.HashData(clear) : MD5.HashData(clear);
            return Convert.ToHexString(hash).ToLowerInvariant();
        }

        static Aes CreatePasswordAes()
        {
            Aes result = Aes.Create();
            // The key is the SHA-256 of a fixed seed, so it is 32 bytes (AES-256) and the same on
            // every call. Changing the seed makes every stored ciphered password unreadable. The
            // IV stays random.
            result.Key = SHA256.HashData(Encoding.UTF8.GetBytes(PASSWORD_KEY_SEED));
            return result;
        }

        /// <summary>
        /// Adapts the runtime's XxHash128 to IHashingAlgorithm with the block-transform contract:
        /// input is copied to the output buffer when one is given, and Hash stays null until
        /// TransformFinalBlock runs.
        /// </summary>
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
                // GetCurrentHash gives the 16-byte digest of everything appended so far.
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

        const string SERVER_OBFUSCATED_PREFIX = "|SoC|";
        const string PASSWORD_KEY_SEED = "Codice.Utils.CryptoServices.Password";
    }
}
