/*
 * Delegate type that takes a path string and returns a boolean.
 */
namespace Codice.Client.Commands
{
    public delegate bool IsControlledDelegate(string path);
}
