/*
 * Contract launching a named tool with arguments and file extensions, returning a boolean.
 */
namespace Codice.Client.Commands
{
    public interface IToolLauncher
    {
        bool Launch(
            string tool,
            string args,
            string fileExtensions);
    }
}
