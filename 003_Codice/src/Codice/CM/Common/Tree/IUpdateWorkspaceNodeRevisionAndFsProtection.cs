/*
 * Sets both the revision and the filesystem protection of the workspace node at a path.
 */
namespace Codice.CM.Common.Tree
{
    public interface IUpdateWorkspaceNodeRevisionAndFsProtection
    {
        void Update(
            string cmPath,
            RevisionInfo revInfo,
            int fsProtection);
    }
}
