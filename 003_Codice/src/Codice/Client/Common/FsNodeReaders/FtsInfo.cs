namespace Codice.Client.Common.FsNodeReaders
{
    /// <summary>
    /// The fts_info values of libc fts (fts.h).
    /// </summary>
    internal enum FtsInfo : ushort
    {
        FTS_D = 1,
        FTS_DEFAULT = 3,
        FTS_DNR = 4,
        FTS_ERR = 7,
        FTS_F = 8,
        FTS_NS = 10,
        FTS_SL = 12,
        FTS_SLNONE = 13
    }
}
