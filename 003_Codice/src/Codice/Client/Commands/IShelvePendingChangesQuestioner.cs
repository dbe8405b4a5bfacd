/*
 * Contract asking how to handle pending changes when going from a source object to a destination,
 * answered with a ShelvePendingChangesAction.
 */
namespace Codice.Client.Commands
{
    public interface IShelvePendingChangesQuestioner
    {
        ShelvePendingChangesAction ShelvePendingChanges(
            string srcObject,
            string dstObject,
            bool canBringPendingChanges,
            bool warnOverwriteExistingShelves);
    }
}
