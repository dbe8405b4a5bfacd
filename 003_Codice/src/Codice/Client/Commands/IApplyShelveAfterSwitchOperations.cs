/*
 * Exposes HasConflicts, a PrintConflicts step and ApplyShelve; none of them takes arguments.
 */
namespace Codice.Client.Commands
{
    public interface IApplyShelveAfterSwitchOperations
    {
        bool HasConflicts { get; }

        void PrintConflicts();

        void ApplyShelve();
    }
}
