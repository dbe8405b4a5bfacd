/*
 * Contract with one method returning a description string for progress.
 */
namespace Codice.Client.BaseCommands
{
    public interface IFastUpdateProgress
    {
        string GetDescription();
    }
}
