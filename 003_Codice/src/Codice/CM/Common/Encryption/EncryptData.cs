using System;
using Codice.Utils.Buffers;

namespace Codice.CM.Common.Encryption
{
    public static class EncryptData
    {
        public static void EncryptUsingBufferPool(ref byte[] dataBuffer, ref int dataLength,
            IDataEncryptor encryptor, FlexibleBufferPool bufferPool)
        {
            byte[] encryptedDataBuffer = bufferPool.TakeBufferUsingConfiguredWaitTime(
                AesEncryptionService.CalculateEncryptedSize(dataLength));

            try
            {
                dataLength = encryptor.Encrypt(dataBuffer, dataLength, encryptedDataBuffer);
                // The encrypted size may fall into a different pool size class than either buffer.
                // Three cases follow: keep the encrypted buffer, copy back into the original, or
                // take a new buffer of the right class.
                int bufferSize = bufferPool.CalculateBufferSizeForSize(dataLength);

                if(bufferSize == encryptedDataBuffer.Length)
                {
                    // If we're using the buffer as big as the encrypted data buffer we can dispose
                    // of the original and return our new buffer
                    bufferPool.ReturnBuffer(dataBuffer);
                    dataBuffer = encryptedDataBuffer;
                    return;
                }

                if (bufferSize == dataBuffer.Length)
                {
                    // Write our encrypted data into our original buffer and return our large encrypted
                    // data buffer
                    Buffer.BlockCopy(encryptedDataBuffer, 0, dataBuffer, 0, dataLength);
                    bufferPool.ReturnBuffer(encryptedDataBuffer);
                    return;
                }

                // If encrypted size causes us to hit a different size, we will need to copy our encrypted
                // data into a new buffer with that buffer size.
                bufferPool.ReturnBuffer(dataBuffer);
                // Here a buffer is taken from the shared pool rather than from bufferPool.
                dataBuffer = FlexibleBufferPool.Shared.TakeBufferUsingConfiguredWaitTime(dataLength);
                Buffer.BlockCopy(encryptedDataBuffer, 0, dataBuffer, 0, dataLength);
                bufferPool.ReturnBuffer(encryptedDataBuffer);
            }
            catch
            {
                // On failure only the encrypted buffer is returned. dataBuffer stays with the
                // caller.
                bufferPool.ReturnBuffer(encryptedDataBuffer);
                throw;
            }
        }
    }
}
