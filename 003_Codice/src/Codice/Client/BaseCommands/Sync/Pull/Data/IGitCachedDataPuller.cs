/*
 * Looks up Git file data using a blob string as the key.
 */
namespace Codice.Client.BaseCommands.Sync.Pull.Data
{
    public interface IGitCachedDataPuller
    {
        GitFileData GetFile(string blob);
    }
}
