/*
 * Contract answering whether the whole workspace is writable, and setting read-only attributes.
 */
namespace Codice.Client.BaseCommands
{
    public interface IReadonlySetter
    {
        bool IsAllWorkspaceWritable();

        void SetReadOnlyAttributes(string filePath);
    }
}
