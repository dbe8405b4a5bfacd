/*
 * Resolves web trigger values that may be stored encrypted, choosing the handling by text prefix.
 * Values starting with "|SoC|" go to CryptoServices, and values starting with "|EnC|" are
 * decrypted with AES-GCM under the given key. That payload is base64 of a 12-byte nonce, the
 * ciphertext and a 16-byte tag. Both working buffers come from the pool and go back to it in
 * finally blocks.
 */
using System;
using System.Security.Cryptography;
using System.Text;

using Codice.Utils;
using Codice.Utils.Buffers;

namespace Codice.CM.Triggers
{
    public static class DecryptWebTriggerSecret
    {
        /// <summary>
        /// Null, empty and unprefixed text is returned as is, and the prefix match is ordinal.
        /// </summary>
        public static string DecryptIfNeeded(
            string text, byte[] key, FlexibleBufferPool bufferPool)
        {
            if (string.IsNullOrEmpty(text))
                return text;

            if (text.StartsWith(SOC_HEADER, StringComparison.Ordinal))
                return CryptoServices.GetDecryptedPassword(text);

            if (!text.StartsWith(ENC_HEADER, StringComparison.Ordinal))
                return text;

            return Decrypt(text, key, bufferPool);
        }

        internal static string Decrypt(
            string text, byte[] key, FlexibleBufferPool bufferPool)
        {
            // This check runs before any pool buffer is taken, so nothing has to be returned on
            // this path.
            if (key == null)
            {
                throw new InvalidOperationException(
                    "Web trigger has encrypted values " +
                    "but the encryption key is missing from server.conf.");
            }

            ReadOnlySpan<char> encrypted = text.AsSpan(ENC_HEADER.Length);

            // Every 4 base64 characters decode to at most 3 bytes, so 40 characters give an upper
            // bound of 30. Padding can make the real length shorter, which is why the length is
            // checked again after decoding.
            int maxBase64ByteCount = (encrypted.Length * 3) / 4;
            if (maxBase64ByteCount < MIN_PAYLOAD_LENGTH)
            {
                throw new CryptographicException(
                    "Encrypted web trigger value is too short to be valid.");
            }

            byte[] encryptedPayload = bufferPool.TakeBufferUsingConfiguredWaitTime(maxBase64ByteCount);
            try
            {
                if (!Convert.TryFromBase64Chars(
                        encrypted, encryptedPayload, out int encryptedPayloadLength))
                {
                    throw new CryptographicException(
                        "Encrypted web trigger value is not valid base64.");
                }

                if (encryptedPayloadLength < MIN_PAYLOAD_LENGTH)
                {
                    throw new CryptographicException(
                        "Encrypted web trigger value is too short to be valid.");
                }

                // A 40-byte payload splits into a 12-byte nonce, 12 bytes of ciphertext and a
                // 16-byte tag. A 28-byte payload leaves no ciphertext and decrypts to an empty
                // string.
                int ciphertextLength = encryptedPayloadLength - NONCE_LENGTH - TAG_LENGTH;
                byte[] plaintextBuffer = bufferPool.TakeBufferUsingConfiguredWaitTime(ciphertextLength);
                try
                {
                    ReadOnlySpan<byte> nonce = new ReadOnlySpan<byte>(
                        encryptedPayload, 0, NONCE_LENGTH);
                    ReadOnlySpan<byte> ciphertext = new ReadOnlySpan<byte>(
                        encryptedPayload, NONCE_LENGTH, ciphertextLength);
                    ReadOnlySpan<byte> tag = new ReadOnlySpan<byte>(
                        encryptedPayload, NONCE_LENGTH + ciphertextLength, TAG_LENGTH);
                    // All slices use the decoded lengths rather than the buffers' Length.
                    Span<byte> plaintext = new Span<byte>(plaintextBuffer, 0, ciphertextLength);

                    using (AesGcm aesGcm = new AesGcm(key))
                    {
                        // GCM plaintext has the same length as the ciphertext. A tag that does not
                        // authenticate makes Decrypt throw a CryptographicException.
                        aesGcm.Decrypt(nonce, ciphertext, tag, plaintext);
                    }

                    return Encoding.UTF8.GetString(plaintextBuffer, 0, ciphertextLength);
                }
                finally
                {
                    // The inner finally returns the plaintext buffer first, and then the outer one
                    // returns the payload buffer, even when decryption throws.
                    bufferPool.ReturnBuffer(plaintextBuffer);
                }
            }
            finally
            {
                bufferPool.ReturnBuffer(encryptedPayload);
            }
        }

        const string SOC_HEADER = "|SoC|";
        const string ENC_HEADER = "|EnC|";

        const int NONCE_LENGTH = 12;
        const int TAG_LENGTH = 16;
        const int MIN_PAYLOAD_LENGTH = NONCE_LENGTH + TAG_LENGTH;
    }
}
