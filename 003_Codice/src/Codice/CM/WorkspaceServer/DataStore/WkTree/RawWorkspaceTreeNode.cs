using System.Runtime.InteropServices;

namespace Codice.CM.WorkspaceServer.DataStore.WkTree
{
    /// <summary>
    /// A workspace tree row of the current version (11): the version 10 row with a 32-byte hash.
    /// Packed with no padding: the struct's 99 bytes are the stored row.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public unsafe struct RawWorkspaceTreeNode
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
        public byte RevisionHashAlgorithm;
        public fixed byte RevisionHash[32];
        public fixed byte RevisionGuid[16];
    }
}
