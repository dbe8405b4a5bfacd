namespace Codice.CM.WorkspaceServer.DataStore.WkTree
{
    /// <summary>
    /// The node type byte stored in each workspace tree row (see WriteWorkspaceTree.GetNodeType).
    /// </summary>
    public static class EnumWorkspaceTreeNodeType
    {
        public const byte DIRECTORY = 0;
        public const byte FILE = 1;
        public const byte CHANGESET_XLINK = 2;
        public const byte BRANCH_XLINK = 3;
    }
}
