/*
 * Lets server code allocate or release the internal buffer of a PlasticBufferedStream layered
 * inside a StreamStack. Get finds that layer by its type, and both entry points return without
 * doing anything when the stream is not a StreamStack or has no such layer.
 */
using System.IO;

namespace PlasticPipe.Server
{
    internal static class BufferedStreamBufferAlloc
    {
        internal static void EnsureAlloc(Stream st)
        {
            PlasticBufferedStream bufferedStream = Get(st);
            if (bufferedStream == null)
                return;

            bufferedStream.EnsureBufferAllocated();
        }

        internal static void EnsureFree(Stream st)
        {
            PlasticBufferedStream bufferedStream = Get(st);
            if (bufferedStream == null)
                return;

            bufferedStream.EnsureBufferReleased();
        }

        static PlasticBufferedStream Get(Stream st)
        {
            StreamStack streamStack = st as StreamStack;
            if (streamStack == null)
                return null;

            return streamStack.GetStream(typeof(PlasticBufferedStream)) as PlasticBufferedStream;
        }
    }
}
