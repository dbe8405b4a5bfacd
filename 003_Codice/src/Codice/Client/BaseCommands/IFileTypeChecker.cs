/*
 * Interface with no members; implementing it adds no required methods.
 */
namespace Codice.Client.BaseCommands
{
    public interface IFileTypeChecker
    {
    }
}
