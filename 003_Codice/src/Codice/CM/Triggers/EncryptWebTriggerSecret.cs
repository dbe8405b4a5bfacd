/*
 * Encrypts a secret with AES-GCM under a caller-supplied key and returns a marker prefix followed
 * by the Base64 of a blob laid out as nonce, then ciphertext, then tag. EncryptIfNeeded is the
 * entry point: it leaves empty text and text that already carries either known marker prefix
 * unchanged, and sends everything else to Encrypt. Encrypt rents two working buffers from the
 * FlexibleBufferPool, one for the UTF-8 plaintext and one for the output blob. It returns both
 * buffers in nested finally blocks, so neither is kept even when encryption throws.
 */
using System;
using System.Security.Cryptography;
using System.Text;

using Codice.Utils.Buffers;

namespace Codice.CM.Triggers
{
    public static class EncryptWebTriggerSecret
    {
        /// <summary>
        /// The prefix checks are ordinal, so calling this again on its own output returns that
        /// output unchanged instead of encrypting it a second time.
        /// </summary>
        public static string EncryptIfNeeded(string text, byte[] key, FlexibleBufferPool bufferPool)
        {
            if (string.IsNullOrEmpty(text))
                return text;

            if (text.StartsWith(ABC_ENCRYPTED_PREFIX, StringComparison.Ordinal))
                return text;

            if (text.StartsWith(SERVER_OBFUSCATED_PREFIX, StringComparison.Ordinal))
                return text;

            return Encrypt(text, key, bufferPool);
        }

        internal static string Encrypt(string text, byte[] key, FlexibleBufferPool bufferPool)
        {
            // The buffer is sized for the worst case, for example GetMaxByteCount(10) = 33 for 10
            // chars, and the pool may hand back an even larger array, so only utf8ByteCount bytes
            // are treated as plaintext from here on.
            byte[] utf8Buffer = bufferPool.TakeBufferUsingConfiguredWaitTime(
                Encoding.UTF8.GetMaxByteCount(text.Length));

            try
            {
                int utf8ByteCount = Encoding.UTF8.GetBytes(text, 0, text.Length, utf8Buffer, 0);

                // For example, "hello" is 5 UTF-8 bytes, so the blob is 12 + 5 + 16 = 33 bytes,
                // and its Base64 form is 44 chars after the prefix.
                int blobSize = NONCE_SIZE + utf8ByteCount + TAG_SIZE;
                byte[] encryptedBlobBuffer = bufferPool.TakeBufferUsingConfiguredWaitTime(blobSize);

                try
                {
                    // The three spans split the first blobSize bytes of the pooled array into
                    // regions that do not overlap, so AesGcm writes the ciphertext and tag
                    // directly into their final positions.
                    Span<byte> encryptedBlobBufferNonce =
                        new Span<byte>(encryptedBlobBuffer, 0, NONCE_SIZE);
                    Span<byte> encryptedBlobBufferCiphertext =
                        new Span<byte>(encryptedBlobBuffer, NONCE_SIZE, utf8ByteCount);
                    Span<byte> encryptedBlobBufferTag =
                        new Span<byte>(encryptedBlobBuffer, NONCE_SIZE + utf8ByteCount, TAG_SIZE);

                    // Nonce and tag are sent to the server appended to the text
                    RandomNumberGenerator.Fill(encryptedBlobBufferNonce);

                    ReadOnlySpan<byte> plaintextSpan =
                        new ReadOnlySpan<byte>(utf8Buffer, 0, utf8ByteCount);

                    // aad: cannot be used because dotnet4 doesn't support it
                    // The nonce is already public and it would never be different
                    // because it's always sent to the server
                    using (AesGcm aesGcm = new AesGcm(key))
                    {
                        // AesGcm requires a 16, 24 or 32 byte key; any other length makes the
                        // constructor above throw before anything is encrypted.
                        aesGcm.Encrypt(
                            encryptedBlobBufferNonce,
                            plaintextSpan,
                            encryptedBlobBufferCiphertext,
                            encryptedBlobBufferTag);
                    }

                    // Only blobSize bytes are encoded because the pooled array can be longer than
                    // the blob.
                    return ABC_ENCRYPTED_PREFIX + Convert.ToBase64String(encryptedBlobBuffer, 0, blobSize);
                }
                finally
                {
                    // The blob buffer is returned before the plaintext buffer, including when
                    // Encrypt throws.
                    bufferPool.ReturnBuffer(encryptedBlobBuffer);
                }
            }
            finally
            {
                bufferPool.ReturnBuffer(utf8Buffer);
            }
        }

        /// <summary>
        /// EncryptIfNeeded recognizes these markers; Encrypt puts the first one in front of its
        /// output.
        /// </summary>
        const string ABC_ENCRYPTED_PREFIX = "|EnC|";
        const string SERVER_OBFUSCATED_PREFIX = "|SoC|";
        /// <summary>
        /// 12 bytes is the standard AES-GCM nonce length and 16 bytes is the full-length GCM tag;
        /// both sizes fix the blob layout that the reader of this value must split.
        /// </summary>
        const int NONCE_SIZE = 12;
        const int TAG_SIZE = 16;
    }
}
