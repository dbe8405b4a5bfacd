using Codice.CM.Common;
using Codice.Client.BaseCommands.Download;

namespace VcsTray.Vfs.Writable
{
    /// <summary>
    /// Downloads revision contents into the shared cache: queued one by one, then all at once.
    /// </summary>
    internal interface IUpdateFileDownloader
    {
        void Download(
            string server,
            RepId repId,
            long revId,
            long size,
            HashInfo hashInfo,
            EnumRevisionType dataType,
            string outputFile);

        void Download(DownloadFileInfo fileInfo);

        void DownloadAll();

        void CancelDownload();
    }
}
