/*
 * Reads how long LZ4 compression and decompression took for a writer by finding a PlasticLz4Stream
 * in the writer's stream stack. All three methods do the same lookup: one returns both times, and
 * the other two return one time each. When the inner stream is not a StreamStack, or the stack
 * holds no LZ4 layer, they report zero.
 */
using Codice.CM.Common.Serialization;

using PlasticPipe.PlasticProtocol.Lz4;

namespace PlasticPipe.PlasticProtocol
{
    public static class GetLz4Times
    {
        internal static void FromWriter(
            PlasticBinaryWriter writer,
            out long compressMsec,
            out long uncompressMsec)
        {
            // The as-cast gives null for any inner stream that is not a StreamStack, and that case
            // is handled the same as a stack without compression.
            StreamStack streamStack = writer.GetInnerStream() as StreamStack;

            PlasticLz4Stream lz4Stream = null;
            if (streamStack != null)
                lz4Stream = (PlasticLz4Stream)streamStack.GetStream(typeof(PlasticLz4Stream));

            // Zero here means there is no LZ4 layer, so callers see zero both for "not compressed"
            // and for a time under one millisecond.
            if (lz4Stream == null)
            {
                compressMsec = 0;
                uncompressMsec = 0;
                return;
            }

            compressMsec = lz4Stream.GetCompressTimeMsec();
            uncompressMsec = lz4Stream.GetUncompressTimeMsec();
        }

        /// <summary>
        /// Does the same lookup as FromWriter but returns only the compression time, or 0 when
        /// there is no LZ4 stream.
        /// </summary>
        public static long FromWriterCompressMsec(PlasticBinaryWriter writer)
        {
            StreamStack streamStack = writer.GetInnerStream() as StreamStack;

            PlasticLz4Stream lz4Stream = null;
            if (streamStack != null)
                lz4Stream = (PlasticLz4Stream)streamStack.GetStream(typeof(PlasticLz4Stream));

            if (lz4Stream == null)
            {
                return 0;
            }

            return lz4Stream.GetCompressTimeMsec();
        }

        public static long FromWriterUncompressMsec(PlasticBinaryWriter writer)
        {
            StreamStack streamStack = writer.GetInnerStream() as StreamStack;

            PlasticLz4Stream lz4Stream = null;
            if (streamStack != null)
                lz4Stream = (PlasticLz4Stream)streamStack.GetStream(typeof(PlasticLz4Stream));

            if (lz4Stream == null)
            {
                return 0;
            }

            return lz4Stream.GetUncompressTimeMsec();
        }
    }
}
