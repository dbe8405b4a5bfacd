using System.Runtime.InteropServices;

namespace Codice.CM.WorkspaceServer.DataStore.WkTree
{
    /// <summary>
    /// File local info of the current version (11): 32-byte hash.
    /// Packed with no padding: the struct's 49 bytes are the stored record; DateTimeUtcTicks -1
    /// marks a file with no local info.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public unsafe struct RawFileInfo
    {
        public long DateTimeUtcTicks;
        public long Size;
        public byte HashAlgorithm;
        public fixed byte Hash[32];
    }
}
