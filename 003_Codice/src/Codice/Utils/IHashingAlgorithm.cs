/*
 * An incremental hash in the block-transform shape: feed blocks with TransformBlock, finish with
 * TransformFinalBlock, then read Hash.
 */
using System;

namespace Codice.Utils
{
    public interface IHashingAlgorithm : IDisposable
    {
        byte[] Hash { get; }

        int TransformBlock(byte[] inputBuffer, int inputOffset, int inputCount,
            byte[] outputBuffer, int outputOffset);

        byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount);
    }
}
