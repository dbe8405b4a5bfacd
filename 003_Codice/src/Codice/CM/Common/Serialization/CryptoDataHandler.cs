/*
 * Adapts file data as it is written into or read from packets: data whose compression flags mark
 * it as encrypted is decrypted with the decryptor, then re-encrypted with the encryptor if one is
 * set, and the flags are rewritten to match. Temporary buffers come from the decryptor's pool when
 * one exists, otherwise from the encryptor's, and go back to the same one. DataPacket creates this
 * handler only when at least one of the two is set.
 */
using System;
using System.IO;

namespace Codice.CM.Common.Serialization
{
    internal class CryptoDataHandler
    {
        internal CryptoDataHandler(IDataDecryptor decryptor, IDataEncryptor encryptor)
        {
            mDecryptor = decryptor;
            mEncryptor = encryptor;
        }

        /// <summary>
        /// Encryption is carried in the AES bits of the compression flags.
        /// </summary>
        internal static bool IsEncrypted(short compression)
        {
            return (compression & SHORT_ENCRYPTION_MASK) != 0;
        }

        /// <summary>
        /// Produces flags that describe the bytes this handler emits: with a decryptor the AES bits
        /// are cleared because the data gets decrypted, and with an encryptor its own type is
        /// added, so with both set the old type is replaced by the encryptor's.
        /// </summary>
        internal short GetCompression(short compression)
        {
            EnumCompressionType compressionType =
                (EnumCompressionType)compression;

            if (mDecryptor != null)
                compressionType = RemoveEncryption(compressionType);

            if (mEncryptor != null)
                compressionType |= mEncryptor.EncryptionType;

            return (short)compressionType;
        }

        /// <summary>
        /// Unencrypted input goes straight to WriteEncryptedData, which still encrypts it when an
        /// encryptor is set; encrypted input is first decrypted into a pooled buffer of dataLen
        /// bytes, released even if decryption throws.
        /// </summary>
        internal void WriteCypheredData(
            long objId, byte[] data, int dataLen, short compression,
            PlasticBinaryWriter writer)
        {
            if (!IsEncrypted(compression))
            {
                WriteEncryptedData(data, dataLen, writer);
                return;
            }

            byte[] decryptedDataBuffer = GetCryptoBuffer(dataLen);

            try
            {
                int decryptedDataSize = DecryptData(
                    objId, compression, data, dataLen, decryptedDataBuffer);

                WriteEncryptedData(decryptedDataBuffer, decryptedDataSize, writer);
            }
            finally
            {
                ReleaseCryptoBuffer(decryptedDataBuffer);
            }
        }

        /// <summary>
        /// Reads size stored bytes, decrypting them if the flags say so, re-encrypts if an
        /// encryptor is set and copies the result into result.Data; the return value is the final
        /// byte count.
        /// </summary>
        internal int ReadCypheredData(
            ref PacketFileReader.FileData result,
            BinaryReader reader,
            int size, bool bAllocateBuffer)
        {
            byte[] decryptedDataBuffer = GetCryptoBuffer(size);

            try
            {
                size = ReadDecryptedData(
                    result.objId, result.compression, reader, size, decryptedDataBuffer);

                return WriteEncryptedData(
                    decryptedDataBuffer, size, bAllocateBuffer, ref result);
            }
            finally
            {
                ReleaseCryptoBuffer(decryptedDataBuffer);
            }
        }

        int DecryptData(
            long objId, short compression,
            byte[] data, int dataLen, byte[] decryptedDataBuffer)
        {
            // Encrypted data with no decryptor cannot be passed on, so this throws with the object
            // id.
            if (mDecryptor == null)
                throw new CmException("CANNOT_DECRYPT_DATA", objId);

            EnumCompressionType encryption = GetEncryption(compression);

            int decryptedDataSize = mDecryptor.Decrypt(
                data, dataLen, encryption, decryptedDataBuffer);

            return decryptedDataSize;
        }

        void WriteEncryptedData(
            byte[] data, int size,
            PlasticBinaryWriter writer)
        {
            if (mEncryptor != null)
            {
                mEncryptor.Encrypt(data, size, writer);
                return;
            }

            // Without an encryptor the record ends with an Int32 length and the raw bytes.
            writer.WriteInt32(size);
            writer.WriteBytes(data, 0, size);
        }

        int WriteEncryptedData(
            byte[] data, int size,
            bool bAllocateBuffer,
            ref PacketFileReader.FileData result)
        {
            if (mEncryptor == null)
                return WriteData(data, size, bAllocateBuffer, ref result);

            byte[] encryptedDataBuffer = mEncryptor.GetEncryptionBuffer(size);

            try
            {
                size = mEncryptor.Encrypt(data, size, encryptedDataBuffer);
                return WriteData(encryptedDataBuffer, size, bAllocateBuffer, ref result);
            }
            finally
            {
                mEncryptor.ReleaseEncryptionBuffer(encryptedDataBuffer);
            }
        }

        int WriteData(
           byte[] data, int size,
           bool bAllocateBuffer,
           ref PacketFileReader.FileData result)
        {
            // Without allocation the caller's result.Data must already hold at least size bytes.
            if (bAllocateBuffer)
                result.Data = new byte[size];

            Buffer.BlockCopy(data, 0, result.Data, 0, size);
            return size;
        }

        void ReleaseCryptoBuffer(byte[] buffer)
        {
            if (mDecryptor != null)
            {
                mDecryptor.ReleaseDecryptionBuffer(buffer);
                return;
            }

            mEncryptor.ReleaseEncryptionBuffer(buffer);
        }

        byte[] GetCryptoBuffer(int size)
        {
            return mDecryptor != null ?
                mDecryptor.GetDecryptionBuffer(size) : mEncryptor.GetEncryptionBuffer(size);
        }

        int ReadDecryptedData(
            long objId, short compression,
            BinaryReader reader, int size, byte[] decryptedDataBuffer)
        {
            EnumCompressionType encryption = GetEncryption(compression);

            // Unencrypted stored data is read as-is into the buffer; the return is the count Read
            // reports.
            if (encryption == EnumCompressionType.None)
                return reader.Read(decryptedDataBuffer, 0, size);

            if (mDecryptor == null)
                throw new CmException("CANNOT_DECRYPT_DATA", objId);

            return mDecryptor.Decrypt(reader, size, encryption, decryptedDataBuffer);
        }

        EnumCompressionType RemoveEncryption(EnumCompressionType compression)
        {
            return compression & ~ENCRYPTION_MASK;
        }

        EnumCompressionType GetEncryption(short compression)
        {
            return (EnumCompressionType)(compression & SHORT_ENCRYPTION_MASK);
        }

        const EnumCompressionType ENCRYPTION_MASK =
            EnumCompressionType.Aes128 | EnumCompressionType.Aes192 | EnumCompressionType.Aes256;
        const short SHORT_ENCRYPTION_MASK = (short)ENCRYPTION_MASK;

        IDataDecryptor mDecryptor;
        IDataEncryptor mEncryptor;
    }
}
