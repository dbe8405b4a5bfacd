/*
 * Contract with a single yes or no question about going on despite pending changes.
 */
namespace Codice.Client.Commands
{
    public interface IContinueWithPendingChangesQuestioner
    {
        bool ContinueWithPendingChanges();
    }
}
