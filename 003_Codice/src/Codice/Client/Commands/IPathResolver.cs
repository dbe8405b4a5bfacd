/*
 * Contract mapping one path string to another.
 */
namespace Codice.Client.Commands
{
    public interface IPathResolver
    {
        string GetPath(string path);
    }
}
