using Codice.CM.Common.Serialization;

namespace Codice.CM.Common
{
    /// <summary>
    /// Data package encryption
    /// </summary>
    public interface IDataEncryptor
    {
        /// <summary>
        /// Type of encryption used. Set it on package headers
        /// </summary>
        EnumCompressionType EncryptionType { get; }

        /// <summary>
        /// Gets a buffer to use in the Encrypt method. Using this buffer prevents memory malloc every time.
        /// </summary>
        /// <param name="dataSize">minimum buffer size</param>
        byte[] GetEncryptionBuffer(int dataSize);

        /// <summary>
        /// encrypts the data in the specified buffer and writes it to the output
        /// </summary>
        void Encrypt(
            byte[] data,
            int dataSize,
            PlasticBinaryWriter writer);

        /// <summary>
        /// encrypts the data in the specified buffer
        /// </summary>
        int Encrypt(
            byte[] data,
            int dataSize,
            byte[] encryptionBuffer);

        /// <summary>
        /// releases the buffer
        /// </summary>
        void ReleaseEncryptionBuffer(byte[] buffer);
    }
}
