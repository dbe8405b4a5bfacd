/*
 * Declares DownloadFile, which takes a repository, a revision, a path, a protection value and an
 * exists flag, and a parameterless DownloadPending.
 */
using Codice.CM.Common;

namespace Codice.Client.GameUI.Update
{
    public interface IUpdateDownloader
    {
        void DownloadFile(
            RepositorySpec repSpec,
            RevisionInfo revInfo,
            string path,
            int itemFsProtection,
            bool bFileExist);
        void DownloadPending();
    }
}
