/*
 * Per big file tally of downloaded and missing segments, shared by all segments of that file
 * across pool threads. The increments are atomic and return the new count.
 */
using System.Threading;

namespace Codice.Client.BaseCommands.Download
{
    public class DownloadSegmentCounter
    {
        internal bool HasMissing()
        {
            return mNumMissingSegments > 0;
        }

        internal int IncrementMissing()
        {
            return Interlocked.Increment(ref mNumMissingSegments);
        }

        internal int IncrementDownloaded()
        {
            return Interlocked.Increment(ref mNumDownloadedSegment);
        }

        volatile int mNumDownloadedSegment = 0;
        volatile int mNumMissingSegments = 0;
    }
}
