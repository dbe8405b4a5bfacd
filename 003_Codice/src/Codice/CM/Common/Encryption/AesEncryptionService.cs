/*
 * Encrypts and decrypts byte buffers with password-based AES in CBC mode, producing blocks laid
 * out as a 16-byte salt, a 16-byte IV and the ciphertext. Encryption derives its key once per
 * instance from the password and a random salt that is also created once and then reused, while
 * each call gets a fresh IV. Decryption reads salt and IV back from the data and takes the derived
 * key from a small cache keyed by salt, deriving and caching it on a miss. Both directions run
 * through WriteTransform, and scratch buffers come from the shared FlexibleBufferPool and go back
 * through the matching Release method.
 */
using System;
using System.IO;
using System.Security.Cryptography;

using Codice.CM.Common.Serialization;
using Codice.Utils.Buffers;

namespace Codice.CM.Common.Encryption
{
    public class AesEncryptionService :
        IDataDecryptor,
        IDataEncryptor
    {
        /// <summary>
        /// WriteTransform wraps any CryptographicException raised while finishing a decryption in
        /// an Exception with this message; failures while encrypting are rethrown unchanged.
        /// </summary>
        public const string ENCRYPTION_EXCEPTION_MESSAGE =
            "Data cannot be decrypted, please ensure your encryption key password is correct.";

        /// <summary>
        /// Takes a pooled buffer large enough for the worst-case output of Encrypt for dataSize
        /// plain bytes; the caller must hand it back through ReleaseEncryptionBuffer.
        /// </summary>
        public byte[] GetEncryptionBuffer(int dataSize)
        {
            return FlexibleBufferPool.Shared.TakeBufferUsingConfiguredWaitTime(
                CalculateEncryptedSize(dataSize));
        }

        public void ReleaseEncryptionBuffer(byte[] buffer)
        {
            FlexibleBufferPool.Shared.ReturnBuffer(buffer);
        }

        /// <summary>
        /// Only stores the settings; the salt and the encryption key are derived lazily on first
        /// use.
        /// </summary>
        public AesEncryptionService(
            string password,
            EnumCompressionType encryption)
        {
            mPassword = password;
            mEncryptionType = encryption;
        }

        /// <summary>
        /// Unlike GetEncryptionBuffer, size is used as given, since it is already the length of the
        /// encrypted block to be read.
        /// </summary>
        public byte[] GetDecryptionBuffer(int size)
        {
            return FlexibleBufferPool.Shared.TakeBufferUsingConfiguredWaitTime(size);
        }

        public void ReleaseDecryptionBuffer(byte[] buffer)
        {
            FlexibleBufferPool.Shared.ReturnBuffer(buffer);
        }

        public EnumCompressionType EncryptionType { get { return mEncryptionType; } }
        public object PasswordForTestingOnly { get { return mPassword; } }

        /// <summary>
        /// Worst-case output size: salt and IV, the data, plus one extra 16-byte block (BLOCK_SIZE
        /// / 8) for the padding added in the final block. For 100 bytes this gives 16 + 16 + 16 +
        /// 100 = 148, while the real output is 16 + 16 + 112 = 144.
        /// </summary>
        public static int CalculateEncryptedSize(int dataSize)
        {
            return SALT_SIZE + IV_SIZE + BLOCK_SIZE / 8 + dataSize;
        }

        /// <summary>
        /// Writes the Int32 encrypted length followed by salt, IV and ciphertext; a reader has to
        /// read that count and pass it as size to the BinaryReader overload of Decrypt.
        /// </summary>
        public void Encrypt(byte[] data, int size, PlasticBinaryWriter writer)
        {
            byte[] encrypted = GetEncryptionBuffer(size);
            try
            {
                size = Encrypt(data, size, encrypted);
                writer.WriteInt32(size);
                writer.WriteBytes(encrypted, 0, size);
            }
            finally
            {
                // The pooled buffer goes back even when encryption or writing throws.
                ReleaseEncryptionBuffer(encrypted);
            }
        }

        /// <summary>
        /// Layout of encrypted data:
        /// 
        /// SALT  (16 bytes)
        /// IV    (16 bytes)
        /// AES encrypted data with key derived from password and salt; variable length
        /// 
        /// This format matches the previous implementation, so data can be encrypted/decrypted
        /// interchangeably. Gluon does not need to know what data it is writing (xstream has this)
        /// so no indicator that compression is needed is required here. Compression/advanced
        /// settings must match between client/server, so once the password and advanced settings
        /// are sent the server will have same settings for rest of session.
        ///
        /// If we want to break this and invalidate all the existing data, we can also modify this
        /// to include a version indicator for future proofing, use safe and authenticated operations
        /// and so on.
        /// </summary>
        public int Encrypt(byte[] data, int dataSize, byte[] encryptedDataBuffer)
        {
            // A new AES object is built per call, but the key is the cached per-instance one;
            // GenerateIV gives each message its own random IV, so equal plaintexts encrypt
            // differently under the shared salt and key.
            using (var aes = BuildAesAlgorithm(mEncryptionType))
            {
                aes.Key = GetEncryptionKey();
                aes.GenerateIV();

                return Encrypt(aes, data, dataSize, encryptedDataBuffer);
            }
        }

        /// <summary>
        /// Fills encryptedDataBuffer from offset 0 in the documented order and returns the bytes
        /// written, e.g. 16 salt + 16 IV + 48 ciphertext = 80 for 40 plain bytes. The buffer must
        /// be at least CalculateEncryptedSize(dataSize) long or the block copies throw.
        /// </summary>
        private int Encrypt(SymmetricAlgorithm aes, byte[] data, int dataSize, byte[] encryptedDataBuffer)
        {
            int offset = 0;

            // This is the same salt GetEncryptionKey derived the key from, which is what lets
            // Decrypt rebuild the key from the data alone.
            byte[] salt = GetEncryptionSalt();
            offset += WriteData(salt, encryptedDataBuffer, offset);
            offset += WriteData(aes.IV, encryptedDataBuffer, offset);

            using (var transform = aes.CreateEncryptor())
            {
                offset += WriteTransform(transform, data, 0, dataSize, encryptedDataBuffer, offset, false);
            }

            return offset;
        }

        /// <summary>
        /// size is the full length of the encrypted block, salt and IV included, as written by
        /// Encrypt.
        /// </summary>
        public int Decrypt(
            BinaryReader reader, int size,
            EnumCompressionType encryption,
            byte[] decryptedDataBuffer)
        {
            byte[] encrypted = GetDecryptionBuffer(size);
            try
            {
                int totalRead = 0;
                // BinaryReader.Read may return fewer bytes than asked, so it loops until size
                // bytes have arrived; a return of zero means the stream ended early and raises
                // EndOfStreamException instead of decrypting a truncated block.
                while (totalRead < size)
                {
                    int read = reader.Read(encrypted, totalRead, size - totalRead);
                    if (read <= 0)
                        throw new EndOfStreamException();
                    totalRead += read;
                }
                return Decrypt(encrypted, size, encryption, decryptedDataBuffer);
            }
            finally
            {
                ReleaseDecryptionBuffer(encrypted);
            }
        }

        /// <summary>
        /// Returns the number of plain bytes written to decryptedDataBuffer from offset 0. The
        /// encryption argument sets the key size the key is derived at, so it has to be the type
        /// the data was encrypted with; the instance's own type is not used here.
        /// </summary>
        public int Decrypt(
            byte[] data, int size,
            EnumCompressionType encryption,
            byte[] decryptedDataBuffer)
        {
            // Ciphertext length after the 32 header bytes; for a 144-byte block this is 112.
            int encryptedLength = size - SALT_SIZE - IV_SIZE;

            int offset = 0;

            // Retrieve salt
            byte[] salt = new byte[SALT_SIZE];
            Buffer.BlockCopy(data, offset, salt, 0, salt.Length);
            offset += salt.Length;

            // Retrieve IV
            byte[] iv = new byte[IV_SIZE];
            Buffer.BlockCopy(data, offset, iv, 0, iv.Length);
            offset += iv.Length;

            using (var aes = BuildAesAlgorithm(encryption))
            {
                // Key derivation is costly per salt, so a recently seen salt reuses its cached
                // key; since the encrypting side keeps one salt per instance, its data normally
                // costs a single derivation.
                aes.Key = GetDecryptionKey(aes.KeySize, salt);
                aes.IV = iv;

                using (var transform = aes.CreateDecryptor())
                {
                    return WriteTransform(transform, data, offset, encryptedLength, decryptedDataBuffer, 0, true);
                }
            }
        }

        private byte[] GetDecryptionKey(int keySize, byte[] salt)
        {
            var key = mDecryptionKeyCache.FindKey(salt);

            if (key != null)
                return key;

            key = GenerateKey(keySize, salt);
            mDecryptionKeyCache.AddKey(salt, key);

            return key;
        }

        private SymmetricAlgorithm BuildAesAlgorithm(
            EnumCompressionType encryptionType)
        {
            var aes = new RijndaelManaged();
            // NOTE: Do not change these settings as it will break comaptibility
            // https://social.msdn.microsoft.com/Forums/vstudio/en-US/e5ad072d-b17a-4258-8a3e-eae8136da947/why-aes-is-dependent-on-for-padding-specified-at-the-time-of-decryption?forum=csharpgeneral
            aes.BlockSize = BLOCK_SIZE; // Not supported by .NET core, so don't use property
            aes.Mode = CipherMode.CBC;
            aes.KeySize = GetKeySize(encryptionType);
            return aes;
        }

        /// <summary>
        /// Runs transform over inputSize bytes of input from inputOffset, writes to output from
        /// outputOffset and returns the bytes written. Whole blocks go through TransformBlock, all
        /// in one call when the transform allows it, and the remainder, possibly empty, through
        /// TransformFinalBlock, which adds or removes the padding. Example: 40 bytes with a 16-byte
        /// block send 32 bytes through TransformBlock, then 8 through TransformFinalBlock, which
        /// pads them to 16, for 48 written.
        /// </summary>
        private static int WriteTransform(
            ICryptoTransform transform,
            byte[] input, int inputOffset, int inputSize,
            byte[] output, int outputOffset,
            bool decrypting)
        {
            int totalWritten = 0;
            int inputProcessed = 0;

            while (inputProcessed < inputSize)
            {
                int blockLeft = inputSize - inputProcessed;
                if (blockLeft < transform.InputBlockSize)
                {
                    // We have reached the end of the transform, the final block
                    // will be written outside this loop using the final block
                    // transform method.
                    break;
                }

                if (transform.CanTransformMultipleBlocks)
                {
                    // NB: Transform all the largest multi-block chunks as possible
                    // in the whole input buffer as a performance optimization.
                    // Set Mode = CipherMode.CBC above as non-CBC modes
                    // cannot use CanTransformMultipleBlocks
                    int blocksCanBeProcessed = blockLeft / transform.InputBlockSize;
                    int bufferCanBeProcessed = blocksCanBeProcessed * transform.InputBlockSize;

                    // Output advances by what TransformBlock returns rather than by the input
                    // consumed, because a decrypting transform can hold back its last block until
                    // TransformFinalBlock.
                    totalWritten += transform.TransformBlock(
                        input, inputOffset + inputProcessed, bufferCanBeProcessed,
                        output, outputOffset + totalWritten);

                    inputProcessed += bufferCanBeProcessed;
                }
                else
                {
                    totalWritten += transform.TransformBlock(
                        input, inputOffset + inputProcessed, transform.InputBlockSize,
                        output, outputOffset + totalWritten);

                    inputProcessed += transform.InputBlockSize;
                }
            }

            try
            {
                // Called even when no bytes remain: when encrypting, an input that is an exact
                // multiple of the block size still yields one full padding block here.
                byte[] finalBlock = transform.TransformFinalBlock(
                    input, inputOffset + inputProcessed, inputSize - inputProcessed);

                totalWritten += WriteData(finalBlock, output, outputOffset + totalWritten);
            }
            catch (CryptographicException ex)
            {
                // Only decryption failures are reworded, as there they come from a wrong key or
                // damaged data; encryption errors keep their original type.
                if (!decrypting)
                    throw;

                throw new Exception(
                    AesEncryptionService.ENCRYPTION_EXCEPTION_MESSAGE,
                    ex);
            }

            return totalWritten;
        }

        /// <summary>
        /// Copies all of source into dest at destOffset and returns source.Length so callers can
        /// advance their offset.
        /// </summary>
        static int WriteData(byte[] source, byte[] dest, int destOffset)
        {
            Buffer.BlockCopy(source, 0, dest, destOffset, source.Length);
            return source.Length;
        }

        /// <summary>
        /// Creates the salt once under mSyncLock and returns that same array on every later call,
        /// so all data this instance encrypts carries one salt.
        /// </summary>
        byte[] GetEncryptionSalt()
        {
            lock (mSyncLock)
            {
                if (mEncryptionSalt == null)
                {
                    RNGCryptoServiceProvider rngServiceProvider =
                        new RNGCryptoServiceProvider();

                    mEncryptionSalt = new byte[SALT_SIZE];
                    rngServiceProvider.GetNonZeroBytes(mEncryptionSalt);
                }

                return mEncryptionSalt;
            }
        }

        /// <summary>
        /// Maps the type to a key size in bits; BLOCK_SIZE is 128, so Aes128 gives 128, Aes192
        /// gives 192 and Aes256 gives 256. Any other value, None included, throws
        /// NotSupportedException.
        /// </summary>
        int GetKeySize(EnumCompressionType encryptionType)
        {
            switch(encryptionType)
            {
                case EnumCompressionType.Aes128:
                    return BLOCK_SIZE;
                case EnumCompressionType.Aes192:
                    return 192;
                case EnumCompressionType.Aes256:
                    return BLOCK_SIZE * 2;
                default:
                    throw new System.NotSupportedException();
            }
        }

        /// <summary>
        /// Derives the key once from the instance salt and the key size of mEncryptionType, then
        /// reuses it; the lock keeps concurrent first calls from deriving two keys.
        /// </summary>
        byte[] GetEncryptionKey()
        {
            lock (mSyncLock)
            {
                if (mEncrytionKey == null)
                    mEncrytionKey = GenerateKey(GetKeySize(mEncryptionType), GetEncryptionSalt());

                return mEncrytionKey;
            }
        }

        /// <summary>
        /// Derives keySize / 8 bytes with Rfc2898DeriveBytes from the password and salt, e.g. 32
        /// bytes for a 256-bit key; the same password and salt always give the same key, which is
        /// what lets the decrypting side rebuild it.
        /// </summary>
        byte[] GenerateKey(int keySize, byte[] salt)
        {
            Rfc2898DeriveBytes rfc2898DeriveBytes = new Rfc2898DeriveBytes(
                mPassword, salt);

            return rfc2898DeriveBytes.GetBytes(keySize / 8);
        }

        /// <summary>
        /// Remembers up to ten salt-to-key pairs in a ring: AddKey writes to the slot after the
        /// most recent one, overwriting the oldest once all ten are used, and FindKey scans from
        /// the most recent entry backwards. Both are serialized on the cache's own lock.
        /// </summary>
        class DecryptionKeyCache
        {
            const int CACHE_SIZE = 10;
            int mCurrent = -1;
            KeyInfo[] mCache = new KeyInfo[CACHE_SIZE];
            object mSyncLock = new object();

            internal byte[] FindKey(byte[] salt)
            {
                lock (mSyncLock)
                {
                    if (mCache == null)
                    {
                        mCache = new KeyInfo[CACHE_SIZE];
                        return null;
                    }

                    if (mCurrent == -1)
                        return null;

                    for (int i = 0; i < CACHE_SIZE; i++)
                    {
                        // Walks back from mCurrent over at most ten slots. Before the ring wraps,
                        // the index goes negative after slot 0 and the loop stops, so unfilled
                        // slots are never read: with mCurrent = 2 it checks 2, 1, 0 and stops at
                        // -1. After wrapping, with mCurrent = 12, it checks 2, 1, 0, 9, ..., 3.
                        int index = (mCurrent - i) % CACHE_SIZE;
                        if (index < 0)
                            break;

                        KeyInfo keyInfo = mCache[index];
                        if (IsSameSalt(keyInfo.Salt, salt))
                            return keyInfo.Key;
                    }

                    return null;
                }
            }

            internal void AddKey(byte[] salt, byte[] key)
            {
                lock (mSyncLock)
                {
                    KeyInfo info = new KeyInfo();
                    info.Salt = salt;
                    info.Key = key;

                    if (mCache == null)
                        mCache = new KeyInfo[CACHE_SIZE];

                    // Pre-increment moves mCurrent from -1 to 0 on the first add, and the modulo
                    // makes the eleventh key replace the first.
                    mCache[++mCurrent % CACHE_SIZE] = info;
                }
            }

            /// <summary>
            /// Byte-by-byte equality; arrays of different length never match.
            /// </summary>
            bool IsSameSalt(byte[] salt1, byte[] salt2)
            {
                if (salt1.Length != salt2.Length)
                    return false;

                for (int i = 0; i < salt1.Length; i++)
                {
                    if (salt1[i] != salt2[i])
                        return false;
                }
                return true;
            }

            class KeyInfo
            {
                internal byte[] Salt;
                internal byte[] Key;
            }
        }

        readonly string mPassword;
        readonly EnumCompressionType mEncryptionType;
        readonly DecryptionKeyCache mDecryptionKeyCache = new DecryptionKeyCache();

        /// <summary>
        /// Set lazily by GetEncryptionSalt and GetEncryptionKey and only read or written under
        /// mSyncLock.
        /// </summary>
        byte[] mEncryptionSalt;
        byte[] mEncrytionKey;
        object mSyncLock = new object();

        /// <summary>
        /// Salt and IV sizes are in bytes, BLOCK_SIZE in bits; the 16-byte IV matches the 128-bit
        /// block.
        /// </summary>
        const int SALT_SIZE = 16;
        const int BLOCK_SIZE = 128;
        const int IV_SIZE = 16;
    }
}
