namespace Codice.CM.Common.Zlib.Types
{
    public enum ZLibCompressionLevel
    {
        /// <summary>
        /// Values follow the zlib level constants; -1 selects the library's default level.
        /// </summary>
        Z_NO_COMPRESSION = 0,       // do not compress
        Z_BEST_SPEED = 1,           // best compression speed
        Z_BEST_COMPRESSION = 9,     // best compression
        Z_DEFAULT_COMPRESSION = -1  // default compression level
    }
}
