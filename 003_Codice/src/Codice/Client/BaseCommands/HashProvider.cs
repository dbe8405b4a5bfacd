/*
 * Computes a hash of the algorithm type given at construction, fed in blocks. Callers call
 * ComputeBytes for each chunk and then GetHashCode or GetCalculatedHashCode once. Those methods
 * finalize the hash, wrap it in a HashInfo with its type and dispose the algorithm, so each
 * instance yields one hash.
 */
using System;
using Codice.CM.Common;
using Codice.Utils;

namespace Codice.Client.BaseCommands
{
    public class HashProvider : IDisposable
    {
        public HashProvider(HashAlgorithmType hashAlgorithmType)
        {
            mHashAlgorithmType = hashAlgorithmType;
            mHashAlgorithm = CryptoServices.GetHashAlgorithmFromType(mHashAlgorithmType);
        }

        /// <summary>
        /// Also passes the expected content length to the factory that picks the algorithm.
        /// </summary>
        internal HashProvider(HashAlgorithmType hashAlgorithmType, long contentLength)
        {
            mHashAlgorithmType = hashAlgorithmType;
            mHashAlgorithm = CryptoServices.GetHashAlgorithmFromType(mHashAlgorithmType, contentLength);
        }

        public void ComputeBytes(byte[] data, int length)
        {
            mHashAlgorithm.TransformBlock(data, 0, length, null, 0);
        }

        public HashInfo GetHashCode(byte[] data, int length)
        {
            ComputeBytes(data, length);
            // An empty final block closes the hash after the last data was fed through
            // TransformBlock; Hash is only read after this call.
            mHashAlgorithm.TransformFinalBlock(data, 0, 0);

            HashInfo calculatedHash = new HashInfo(mHashAlgorithmType, mHashAlgorithm.Hash);

            mHashAlgorithm.Dispose();

            return calculatedHash;
        }

        public HashInfo GetCalculatedHashCode()
        {
            return GetHashCode(new byte[] { }, 0);
        }

        public void Dispose()
        {
            mHashAlgorithm.Dispose();
        }

        readonly HashAlgorithmType mHashAlgorithmType;
        readonly IHashingAlgorithm mHashAlgorithm;
    }
}
