using Codice.CM.Common;

namespace Codice.Client.BaseCommands.Archive
{
    /// <summary>
    /// One segment of a revision's data that the archive downloader has written.
    /// </summary>
    public class DownloadedSegment
    {
        public RepId RepId;
        public long RevId;
        public ulong Segment;
        public bool Last;
    }
}
