/*
 * Two values counted from 0: Workspace is 0, AllWorkspaces is 1.
 */
namespace Codice.Client.BaseCommands
{
    public enum FilterMode
    {
        Workspace,
        AllWorkspaces
    }
}
