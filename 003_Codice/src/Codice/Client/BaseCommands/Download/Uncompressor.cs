/*
 * Decompresses a data block into a caller-supplied buffer and records the time taken.
 */
using Codice.CM.Common;

namespace Codice.Client.BaseCommands.Download
{
    internal static class Uncompressor
    {
        internal static byte[] Uncompress(
            EnumCompressionType compression,
            byte[] input,
            int inputLen,
            byte[] outputBuffer,
            StatTimer.KnownTimers uncompressTimer,
            out int dstSize)
        {
            // When there is no compression, the input array itself is returned with dstSize =
            // inputLen. Callers must therefore use the returned array and dstSize rather than
            // assume outputBuffer was filled.
            if(compression == EnumCompressionType.None)
            {
                dstSize = inputLen;
                return input;
            }

            int time = StatTimer.GetTime();

            dstSize = Compression.Uncompress(compression, input, inputLen, outputBuffer);

            StatTimer.UpdateTimer(uncompressTimer, time);

            return outputBuffer;
        }
    }
}
