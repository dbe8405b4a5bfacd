/*
 * Contract for any object that can report its full path as a string.
 */
namespace Codice.Client.Commands
{
    public interface IFileSystemObject
    {
        string GetFullPath();
    }
}
