namespace Codice.CM.WorkspaceServer.DataStore
{
    /// <summary>
    /// How a workspace tree node is stored: a plain node, or a read-only or writable xlink, whose
    /// stored name carries the xlink prefix. The values agree with the node type byte of the
    /// workspace tree rows (see WriteWorkspaceTree.GetNodeType), where a plain node is a
    /// directory (0) or a file (1).
    /// </summary>
    public enum NodeType : byte
    {
        Normal = 0,
        File = 1,
        ReadonlyXlink = 2,
        WritableXlink = 3,

        STANDARD = Normal,
        READ_ONLY_XLINK = ReadonlyXlink
    }
}
