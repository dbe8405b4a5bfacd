/*
 * Four values: no role, or the source, destination or base role.
 */
namespace Codice.Client.BaseCommands.BranchExplorer
{
    public enum ContributorRole
    {
        None,
        Source,
        Destination,
        Base
    }
}
