using System.Runtime.InteropServices;

namespace Codice.CM.WorkspaceServer.DataStore.WkTree
{
    /// <summary>
    /// File local info of version 9: no hash algorithm.
    /// Packed with no padding: the struct's 36 bytes are the stored record; DateTimeUtcTicks -1
    /// marks a file with no local info.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public unsafe struct RawFileInfoV9
    {
        public long DateTimeUtcTicks;
        public long Size;
        public fixed byte Hash[20];
    }
}
