/*
 * Path and byte size of a temporary file holding pulled blob content.
 */
namespace Codice.Client.BaseCommands.Sync.Pull.Data
{
    public class GitFileData
    {
        public string Path;
        public long Size;
    }
}
