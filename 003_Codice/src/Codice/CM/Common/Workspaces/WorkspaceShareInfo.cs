/*
 * Immutable share of a workspace, holding its name, a repository id and a user identity.
 */
namespace Codice.CM.Common.Workspaces
{
    public class WorkspaceShareInfo
    {
        public readonly string Name;
        public readonly RepId RepositoryId;
        public readonly SEID User;

        public WorkspaceShareInfo(RepId repId, string name, SEID user)
        {
            RepositoryId = repId;
            Name = name;
            User = user;
        }
    }
}
