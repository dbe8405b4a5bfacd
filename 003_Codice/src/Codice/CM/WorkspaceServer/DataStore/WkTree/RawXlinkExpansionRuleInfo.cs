using System.Runtime.InteropServices;

namespace Codice.CM.WorkspaceServer.DataStore.WkTree
{
    /// <summary>
    /// One expansion rule of a writable xlink. Packed with no padding: the struct's 33 bytes are
    /// the stored record.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public unsafe struct RawXlinkExpansionRuleInfo
    {
        public fixed byte BranchGuid[16];
        public fixed byte TargeBranchGuid[16];
        public bool IsUserDefined;
    }
}
