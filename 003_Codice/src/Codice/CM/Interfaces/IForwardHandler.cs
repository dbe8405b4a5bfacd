/*
 * Server-to-server replication calls. They contact a server, set its encryption and install a
 * certificate. Then come steps keyed by transaction Guid: commit or rollback, running an
 * after-trigger, importing a package, moving large packages in chunks addressed by offset, setting
 * object data, polling status, and cancelling or finishing. Most members return a bool, but
 * TryGetChangesetInfo, TryGetBigPackage and TryGetStatus return data instead.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Common.Serialization;

namespace Codice.CM.Interfaces
{
    /// <summary>
    /// Forwards another SPECIFIC handler (not listed in processor)
    /// </summary>
    public interface IForwardHandler
    {
        void ContactServer(string server);

        void SetServerEncryption(
            string server,
            EnumCompressionType encryption,
            string password);

        void InstallServerCertificate(
            PlasticCertInfo cert,
            bool addToStore);

        bool TryRepCommitTransaction(Guid trId);
        bool TryRepRollbackTransaction(Guid trId);
        ChangesetInfo TryGetChangesetInfo(RepId repId, long csNumber);
        bool TryExecuteAfterTrigger(Guid triggerTrId);
        bool TryImportPackage(
            RepId dstRepId,
            EnumReplicationSEIDTranslationMode translationMode,
            SEIDTranslationTable translationTable,
            long timespan);
        /// <summary>
        /// Takes an offset and a size, so a large package can be fetched in pieces;
        /// TrySendBigPackage is the matching upload by offset.
        /// </summary>
        byte[] TryGetBigPackage(
            Guid tr,
            long offset,
            int size);

        bool TrySendBigPackage(
            Guid tr,
            long offset,
            byte[] data);

        bool TryReplicationSetObjectData(
            Guid tr,
            RepId repId,
            DataPacket data,
            bool bCheckDataExists);
        ReplicationStatus TryGetStatus(
            Guid tr,
            ReplicationStatus.RequestSource source);
        bool TryCancel(Guid tr);
        bool TryFinish(Guid tr);
    }
}
