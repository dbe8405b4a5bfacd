/*
 * Contract computing real source and destination paths and a rename flag, all returned through ref
 * parameters, so callers must assign those variables before the call.
 */
namespace Codice.Client.Commands
{
    public interface IMoveRenameDetector
    {
        void CalculateSourceAndDestinationRealPath(
            IBaseCommands cmd,
            string file1,
            string file2,
            ref string source,
            ref string destination,
            ref bool IsRenameOperation);
    }
}
