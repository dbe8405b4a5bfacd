/*
 * Workspace kinds for a connection: standard, partial with full update, and partial.
 */
namespace Codice.CM.Common.Workspaces
{
    public enum BelbenexConnectionWorkspaceType : byte
    {
        Standard,
        PartialFullUpdate,
        Partial
    }
}
