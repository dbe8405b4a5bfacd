using System.Runtime.InteropServices;

namespace Codice.CM.WorkspaceServer.DataStore.WkTree
{
    /// <summary>
    /// A workspace tree row of version 9: no hash algorithm and no revision GUID.
    /// Packed with no padding: the struct's 70 bytes are the stored row.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public unsafe struct RawWorkspaceTreeNodeV9
    {
        public byte Type;
        public int NameIndex;
        public int FsProtection;
        public ushort RepositoryIndex;
        public int RevisionId;
        public int RevisionParentId;
        public int RevisionItemId;
        public byte RevisionType;
        public long RevisionSize;
        public long RevisionDateTimeUtcTicks;
        public int RevisionChangesetId;
        public int RevisionBranchId;
        public ushort RevisionSeidDataIndex;
        public fixed byte RevisionHash[20];
    }
}
