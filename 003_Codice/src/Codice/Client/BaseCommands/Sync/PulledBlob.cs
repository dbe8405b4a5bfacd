/*
 * Carries one pulled file: the change's path, the disk file that holds its content, its size and
 * hash, and the change it came from.
 */
using static Codice.Client.BaseCommands.Import.Commit;
using Codice.CM.Common;

namespace Codice.Client.BaseCommands.Sync
{
    internal class PulledBlob
    {
        internal long Size;
        internal string DiskPath;
        internal string Path;
        internal HashInfo Hash;
        internal Change Change;
    }
}
