/*
 * Adapts a .NET HashAlgorithm to IHashingAlgorithm by forwarding each block transform unchanged.
 * Hash is read from the wrapped algorithm, which fills it once TransformFinalBlock has run.
 */
using System;
using System.Security.Cryptography;

namespace Codice.Utils
{
    public sealed class CryptographicHashingAlgorithm : IHashingAlgorithm, IDisposable
    {
        public byte[] Hash => mHashAlgorithm.Hash;

        /// <summary>
        /// Takes ownership of the algorithm: a null argument throws ArgumentNullException, and
        /// Dispose disposes the wrapped instance.
        /// </summary>
        public CryptographicHashingAlgorithm(HashAlgorithm hashAlgorithm)
        {
            mHashAlgorithm = hashAlgorithm
                ?? throw new ArgumentNullException(nameof(hashAlgorithm));
        }

        public int TransformBlock(byte[] inputBuffer, int inputOffset, int inputCount,
            byte[] outputBuffer, int outputOffset)
        {
            return mHashAlgorithm.TransformBlock(
                inputBuffer, inputOffset, inputCount, outputBuffer, outputOffset);
        }

        public byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount)
        {
            return mHashAlgorithm.TransformFinalBlock(
                inputBuffer, inputOffset, inputCount);
        }

        public void Dispose()
        {
            mHashAlgorithm?.Dispose();
        }

        readonly HashAlgorithm mHashAlgorithm;
    }
}
