/*
 * Prints a WorkspaceStatusOutput through a single PrintOutput method.
 */
namespace Codice.Client.BaseCommands.WkStatus.Printers
{

    public interface IWorkspaceStatusPrinter
    {
        void PrintOutput(WorkspaceStatusOutput output);
    }
}
