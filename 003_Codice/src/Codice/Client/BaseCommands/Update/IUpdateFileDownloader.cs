/*
 * Downloader visible only inside the assembly; it is called once per UpdateNode with a file-exists
 * flag, and also has a parameterless DownloadPending.
 */
using Codice.CM.Interfaces;

namespace Codice.Client.BaseCommands.Update
{
    internal interface IUpdateFileDownloader {
        void Download(
            IItemHandler itemHandler,
            UpdateNode node,
            bool bFileExists);

        void DownloadPending();
    }
}
