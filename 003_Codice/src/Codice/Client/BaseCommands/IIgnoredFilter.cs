/*
 * Contract answering IsIgnored per path and HasRelevantExceptionsUnderPath.
 */
namespace Codice.Client.BaseCommands
{
    public interface IIgnoredFilter
    {
        bool IsIgnored(string fullPath);

        bool HasRelevantExceptionsUnderPath(string path);
    }
}
