/*
 * Returns a disk path string for a RevisionInfo, and offers bulk DownloadAll and Clear operations.
 */
using Codice.CM.Common;

namespace Codice.Client.BaseCommands.Sync.Pull.Data
{
    public interface IPlasticCachedDownloader
    {
        string GetDataDiskPath(RevisionInfo revInfo);

        void DownloadAll();

        void Clear();
    }
}
