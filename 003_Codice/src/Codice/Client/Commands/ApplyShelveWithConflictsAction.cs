/*
 * Three possible answers: Cancel is 0, ViewConflicts is 1 and ApplyShelve is 2, so
 * default(ApplyShelveWithConflictsAction) is Cancel.
 */
namespace Codice.Client.Commands
{
    public enum ApplyShelveWithConflictsAction
    {
        Cancel,
        ViewConflicts,
        ApplyShelve
    }
}
