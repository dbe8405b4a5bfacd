/*
 * Kinds of target a connection can point at: branch, changeset, label or shelve, as byte values 0
 * to 3.
 */
namespace Codice.CM.Common.Workspaces
{
    public enum BelbenexConnectionTargetType : byte
    {
        Branch,
        Changeset,
        Label,
        Shelve,
    }
}
