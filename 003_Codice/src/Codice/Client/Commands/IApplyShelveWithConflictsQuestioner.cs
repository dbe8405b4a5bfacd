/*
 * Asks what to do with a shelveset for a destination object and answers with an
 * ApplyShelveWithConflictsAction.
 */
namespace Codice.Client.Commands
{
    public interface IApplyShelveWithConflictsQuestioner
    {
        ApplyShelveWithConflictsAction ApplyShelveWithConflicts(
            string dstObject, long shelvesetId);
    }
}
