using System.Runtime.InteropServices;

namespace Codice.CM.WorkspaceServer.DataStore.WkTree
{
    /// <summary>
    /// File local info of version 10: adds the hash algorithm.
    /// Packed with no padding: the struct's 37 bytes are the stored record; DateTimeUtcTicks -1
    /// marks a file with no local info.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public unsafe struct RawFileInfoV10
    {
        public long DateTimeUtcTicks;
        public long Size;
        public byte HashAlgorithm;
        public fixed byte Hash[20];
    }
}
