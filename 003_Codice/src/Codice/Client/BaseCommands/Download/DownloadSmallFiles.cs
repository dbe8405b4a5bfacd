/*
 * Fetches the data of a batch of small files in one RevisionDataHandler.GetRevisionsData call,
 * after collapsing duplicate revision ids. It logs the batch size in megabytes and the elapsed
 * time.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.LogWrapper;

namespace Codice.Client.BaseCommands.Download
{
    internal static class DownloadSmallFiles
    {
        internal static DataPacket Download(
            string server,
            RepId repId,
            DownloadFileInfo[] infos,
            StandardDataPacketDownloader packetDownloader)
        {
            // An empty batch makes no request and returns null, so callers must handle a null
            // packet.
            if (infos.Length == 0)
                return null;

            long[] revIds = GetRevIdsToDownload(infos);
            float megaBytes = GetMegaBytes.FromBytes(GetSize(infos));

            int iInit = StatTimer.GetTime();
            mLog.DebugFormat("DownloadToFiles. Going to download {0} small files. {1:f3} mb", infos.Length, megaBytes);

            DataPacket dataPacket = RevisionDataHandler.GetRevisionsData(
                server, repId, revIds, packetDownloader);

            mLog.DebugFormat("DownloadToFiles. Downloaded {0} small files. {1:f3} mb. {2} ms",
                infos.Length, megaBytes, StatTimer.GetTime() - iInit);

            return dataPacket;
        }

        /// <summary>
        /// Files that share a revision ask for it once: RevIdToDownload values 5, 5 and 9 give an
        /// array of two ids, 5 and 9. The dictionary is used as a set, and only its keys matter.
        /// </summary>
        static long[] GetRevIdsToDownload(DownloadFileInfo[] infos)
        {
            Dictionary<long, object> uniqueRevIds = new Dictionary<long, object>();

            foreach (DownloadFileInfo info in infos)
                uniqueRevIds[info.RevIdToDownload] = null;

            long[] revIds = new long[uniqueRevIds.Count];
            int count = 0;
            foreach (long revId in uniqueRevIds.Keys)
                revIds[count++] = revId;

            return revIds;
        }

        /// <summary>
        /// Totals Size over all files, duplicates included, so the logged megabytes reflect output
        /// size rather than unique revisions.
        /// </summary>
        static long GetSize(DownloadFileInfo[] infos)
        {
            long size = 0;
            foreach(DownloadFileInfo info in infos)
                size += info.Size;
            return size;
        }

        static readonly ILog mLog = LogManager.GetLogger("FileDownloader");
    }
}
