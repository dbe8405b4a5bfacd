/*
 * Wires up a DownloadQueue for one server and repository. A single EolConversionFilter is built
 * and given to both the Downloader and the queue, and a StandardDataPacketDownloader is given a
 * decryptor. When no decryptor is passed, one is resolved from the server, with encryption
 * requested only when the server maps to an encrypted cloud organization region.
 */
using Codice.CM.Common;
using Codice.CM.Common.CloudRegion;
using Codice.CM.Common.Serialization;
using Codice.CM.Interfaces;

using Codice.Client.BaseCommands.Download.AutoEol;
using Codice.Client.Common;
using Codice.Client.Common.Encryption;

namespace Codice.Client.BaseCommands.Download
{
    public static class DownloadQueueBuilder
    {
        public static DownloadQueue BuildDownloadQueue(
            string server, RepId repId, IItemHandler itemHandler,
            IDownloadActions actions,
            bool bWriteSymlinks, bool bStopOnException, short downloadThreadsCountPerRepository,
            IDataDecryptor decryptor,
            ExternalData.RequestExternalDataPath requestExternalDataPath)
        {
            // This same filter instance reaches the Downloader and every ObjectDataWriter the
            // queue builds.
            EolConversionFilter eolConversionFilter = EolConversionFilter.Build();

            // A caller-supplied decryptor is used as is; null means resolve one for this server.
            if (decryptor == null)
                decryptor = GetDecryptor(server);

            return new DownloadQueue(server, repId,
                new Downloader(server, repId,
                    new StandardDataPacketDownloader(
                        repId, itemHandler,
                        decryptor),
                    actions, eolConversionFilter,
                    requestExternalDataPath,
                    bWriteSymlinks, bStopOnException),
                eolConversionFilter,
                downloadThreadsCountPerRepository);
        }

        internal static StandardDataPacketDownloader BuildStandardPackageDownloader(
            string server,
            RepId repId,
            IItemHandler itemHandler)
        {
            return new StandardDataPacketDownloader(repId, itemHandler, GetDecryptor(server));
        }

        static IDataDecryptor GetDecryptor(string server)
        {
            bool isEncryptedNeeded = IsEncryptedNeeded(server);

            return ClientEncryptionServiceProvider.GetEncryptionService(
                server, isEncryptedNeeded, CmConnection.Get().GetBuildPlasticServer());
        }

        /// <summary>
        /// Returns false when TryGetCloudOrganizationRegion finds no region for the server, so
        /// servers with no known region are treated as not needing encryption.
        /// </summary>
        static bool IsEncryptedNeeded(string server)
        {
            CloudOrganizationRegion cloudOrganizationRegion;

            return CmConnection.Get().TryGetCloudOrganizationRegion(
                server, out cloudOrganizationRegion) ? cloudOrganizationRegion.IsEncrypted : false;
        }
    }
}
