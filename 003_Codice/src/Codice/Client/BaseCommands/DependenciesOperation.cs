/*
 * Names four workspace operations: applying local changes, check-in, shelve and undo checkout.
 */
namespace Codice.Client.BaseCommands
{
    public enum DependenciesOperation
    {
        ApplyLocalChanges,
        Checkin,
        Shelve,
        UndoCheckout
    }
}
