/*
 * Immutable answer to an external-data request: a path and whether to ask again.
 */
namespace Codice.Client.Commands
{
    public class OnExternalDataNeededResult
    {
        public readonly string Path;
        public readonly bool AskAgain;

        public OnExternalDataNeededResult(string path, bool askAgain)
        {
            Path = path;
            AskAgain = askAgain;
        }
    }
}
