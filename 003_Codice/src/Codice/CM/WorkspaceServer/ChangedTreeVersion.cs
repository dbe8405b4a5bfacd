/*
 * Maps a workspace tree version to a changed-tree version: 8 and 9 give 8, and every other value
 * gives 10.
 */
namespace Codice.CM.WorkspaceServer
{
    public static class ChangedTreeVersion
    {
        public static byte MapWkTreeVersionToChgTreeVersion(byte workspaceTreeVersion)
        {
            if (workspaceTreeVersion == 8 ||
                workspaceTreeVersion == 9)
            {
                return 8;
            }

            return 10;
        }
    }
}
