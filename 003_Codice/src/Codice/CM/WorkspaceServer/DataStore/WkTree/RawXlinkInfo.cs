using System.Runtime.InteropServices;

namespace Codice.CM.WorkspaceServer.DataStore.WkTree
{
    /// <summary>
    /// The xlink record stored after an xlink row. Packed with no padding: the struct's 40 bytes
    /// are the stored record.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public unsafe struct RawXlinkInfo
    {
        public ushort RootIndex;
        public fixed byte Guid[16];
        public fixed byte ChangesetGuid[16];
        public int ChangesetId;
        public bool RelativeRepository;
        public bool RelativeServer;
    }
}
