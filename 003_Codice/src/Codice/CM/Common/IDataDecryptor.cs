using System.IO;

namespace Codice.CM.Common
{
    /// <summary>
    /// Data package decryption
    /// </summary>
    public interface IDataDecryptor
    {
        /// <summary>
        /// Gets a buffer to use in the Decrypt method. Using this buffer prevents memory malloc every time.
        /// </summary>
        /// <param name="size">minimum buffer size</param>
        byte[] GetDecryptionBuffer(int size);

        /// <summary>
        /// decrypts the data in the specified buffer
        /// </summary>
        int Decrypt(
            BinaryReader reader,
            int size,
            EnumCompressionType encryption,
            byte[] decryptedDataBuffer);

        /// <summary>
        /// releases the buffer
        /// </summary>
        void ReleaseDecryptionBuffer(byte[] buffer);

        /// <summary>
        /// decrypts the data in the specified buffer
        /// </summary>
        int Decrypt(
            byte[] data,
            int dataLen,
            EnumCompressionType encryption,
            byte[] decryptedDataBuffer);
    }
}
