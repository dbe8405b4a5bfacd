/*
 * Pairs a replication source server and repository with the download entries whose data will be
 * fetched from it, as produced by the missing-data calculation.
 */
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.Client.BaseCommands.Download
{
    public sealed class DownloadMissingFilesDataSource
    {
        internal readonly string Server;
        internal readonly RepId RepId;
        internal readonly List<DownloadFileInfo> Files;

        internal DownloadMissingFilesDataSource(
            string server,
            RepId repId,
            List<DownloadFileInfo> files)
        {
            Server = server;
            RepId = repId;
            Files = files;
        }
    }
}
