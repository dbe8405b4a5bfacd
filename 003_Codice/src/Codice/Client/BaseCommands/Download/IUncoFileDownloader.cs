/*
 * Download takes a revision, its mount, a protection value and an output file; DownloadPending
 * takes no arguments, so any pending work must be kept between calls.
 */
using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.CM.Interfaces;

namespace Codice.Client.BaseCommands.Download
{
    public interface IUncoFileDownloader
    {
        void Download(
            IItemHandler itemHandler,
            RepositorySpec repSpec,
            RevisionInfo revInfo,
            MountPointId mountId,
            int itemFsProtection,
            string outputfile,
            bool bFileExists,
            bool bIsIncomingChangesFileConflict);

        void DownloadPending();
    }
}
