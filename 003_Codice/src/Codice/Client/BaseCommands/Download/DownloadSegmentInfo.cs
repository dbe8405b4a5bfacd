/*
 * Describes one unit of pool work: a file, the segment index within it, the writer that receives
 * its data and, for big files, the shared segment counter.
 */
namespace Codice.Client.BaseCommands.Download
{
    public struct DownloadSegmentInfo
    {
        public readonly DownloadFileInfo File;
        public readonly ulong Segment;
        public readonly ObjectDataWriter Writer;
        public readonly DownloadSegmentCounter SegmentCounter;

        /// <summary>
        /// NULL has a null File, which is what IsNull tests, so it serves as an empty marker value.
        /// </summary>
        public bool IsNull { get { return File == null; } }

        public static readonly DownloadSegmentInfo NULL = new DownloadSegmentInfo(null, 0, null, null);

        public DownloadSegmentInfo(
            DownloadFileInfo file,
            ulong segment,
            ObjectDataWriter writer,
            DownloadSegmentCounter segmentCounter)
        {
            File = file;
            Segment = segment;
            Writer = writer;
            SegmentCounter = segmentCounter;
        }

        /// <summary>
        /// Raw files are handled as one segment at index 0, without a counter.
        /// </summary>
        internal static DownloadSegmentInfo BuildForRawFile(
            DownloadFileInfo fileInfo,
            ObjectDataWriter writer)
        {
            return new DownloadSegmentInfo(fileInfo, 0, writer, null);
        }

        /// <summary>
        /// Big files pass the same writer and counter for every segment index.
        /// </summary>
        internal static DownloadSegmentInfo BuildForBigFile(
            DownloadFileInfo fileInfo,
            ulong segment,
            ObjectDataWriter writer,
            DownloadSegmentCounter segmentCounter)
        {
            return new DownloadSegmentInfo(fileInfo, segment, writer, segmentCounter);
        }
    }
}
