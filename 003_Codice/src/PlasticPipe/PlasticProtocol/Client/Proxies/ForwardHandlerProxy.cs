/*
 * Turns each IForwardHandler call into one request through the shared IInvokeMethod. A method
 * builds a request message from its arguments, picks the matching Fwd PlasticMethods value, and
 * passes mServer, the request and a fresh response message to Invoke. It then returns whatever
 * that response holds once Invoke returns. Calls with no result pass a VoidMessage as the
 * response, and calls that return bool go through InvokeBool. Beyond the two readonly fields, no
 * state is kept between calls.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Common.Serialization;
using Codice.CM.Interfaces;

using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.PlasticProtocol.Client.Proxies
{
    /// <summary>
    /// Client-side IForwardHandler: each call is one remote Fwd... call on mServer, with the
    /// request and response messages that ForwardHandlerStub reads and writes.
    /// </summary>
    public class ForwardHandlerProxy :
        IForwardHandler,
        IPlasticProtocolProxy
    {
        /// <summary>
        /// Both are stored as given, so every call of this proxy goes to this one server through
        /// this one invoker.
        /// </summary>
        public ForwardHandlerProxy(PlasticServer server, IInvokeMethod invokeMethod)
        {
            mServer = server;
            mInvokeMethod = invokeMethod;
        }

        void IForwardHandler.ContactServer(string server)
        {
            StringMessage message = new StringMessage();
            message.Str = server;

            // The remote call returns nothing, but the Invoke signature always takes a response
            // message, so an empty VoidMessage fills that slot.
            mInvokeMethod.Invoke(
                mServer, PlasticMethods.FwdContactServer, message, new VoidMessage());
        }

        /// <summary>
        /// Uses the same request message as InfoHandlerProxy's SetServerEncryption, but sends it
        /// under FwdSetServerEncryption instead of SetServerEncryption.
        /// </summary>
        void IForwardHandler.SetServerEncryption(
            string server, EnumCompressionType encryption, string password)
        {
            SetServerEncryptionMessage message = new SetServerEncryptionMessage();
            message.Server = server;
            message.Encryption = encryption;
            message.Password = password;

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.FwdSetServerEncryption, message, new VoidMessage());
        }

        /// <summary>
        /// Same message type as InfoHandlerProxy's InstallServerCertificate, sent under the Fwd
        /// method id.
        /// </summary>
        void IForwardHandler.InstallServerCertificate(PlasticCertInfo cert, bool addToStore)
        {
            InstallServerCertificateMessage message = new InstallServerCertificateMessage();
            message.CertificateInfo = cert;
            message.AddToStore = addToStore;

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.FwdInstallServerCertificate, message, new VoidMessage());
        }

        /// <summary>
        /// Commit and rollback wrap the same transaction Guid in different message types. The bool
        /// returned is whatever BoolResponseMessage.Response holds after the call.
        /// </summary>
        bool IForwardHandler.TryRepCommitTransaction(Guid trId)
        {
            RepCommitTransactionMessage message = new RepCommitTransactionMessage();
            message.TrId = trId;
            return InvokeBool(PlasticMethods.FwdTryRepCommitTransaction, message);
        }

        bool IForwardHandler.TryRepRollbackTransaction(Guid trId)
        {
            RepRollbackTransactionMessage message = new RepRollbackTransactionMessage();
            message.TrId = trId;
            return InvokeBool(PlasticMethods.FwdTryRepRollbackTransaction, message);
        }

        /// <summary>
        /// Unlike the bool calls, this one needs a typed response. The caller gets
        /// response.CsetInfo exactly as Invoke left it, with no check here.
        /// </summary>
        ChangesetInfo IForwardHandler.TryGetChangesetInfo(RepId repId, long csNumber)
        {
            GetChangesetInfoByCsetNumberMessage message = new GetChangesetInfoByCsetNumberMessage();
            message.RepId = repId;
            message.CsetNumber = csNumber;

            ChangesetInfoResponseMessage response = new ChangesetInfoResponseMessage();
            mInvokeMethod.Invoke(
                mServer, PlasticMethods.FwdTryGetChangesetInfoByNumber, message, response);
            return response.CsetInfo;
        }

        /// <summary>
        /// The trigger's transaction Guid goes in the message's GUID field.
        /// </summary>
        bool IForwardHandler.TryExecuteAfterTrigger(Guid triggerTrId)
        {
            ExecuteAfterTriggerMessage message = new ExecuteAfterTriggerMessage();
            message.GUID = triggerTrId;
            return InvokeBool(PlasticMethods.FwdTryExecuteAfterTrigger, message);
        }

        /// <summary>
        /// All four arguments travel in one ImportPackageMessage. The timespan is sent as the raw
        /// long given, with no unit conversion here.
        /// </summary>
        bool IForwardHandler.TryImportPackage(
            RepId dstRepId,
            EnumReplicationSEIDTranslationMode translationMode,
            SEIDTranslationTable translationTable,
            long timespan)
        {
            ImportPackageMessage message = new ImportPackageMessage();
            message.DstRepId = dstRepId;
            message.TranslationMode = translationMode;
            message.TranslationTable = translationTable;
            message.Timespan = timespan;
            return InvokeBool(PlasticMethods.FwdTryImportPackage, message);
        }

        /// <summary>
        /// The offset is a long, so positions past Int32.MaxValue can be asked for, while the size
        /// of one request is an int. The bytes returned are response.ByteArray as Invoke filled it.
        /// </summary>
        byte[] IForwardHandler.TryGetBigPackage(Guid tr, long offset, int size)
        {
            GetPackageMessage message = new GetPackageMessage();
            message.Guid = tr;
            message.Offset = offset;
            message.Size = size;

            ByteArrayMessage response = new ByteArrayMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.FwdTryGetBigPackage, message, response);
            return response.ByteArray;
        }

        /// <summary>
        /// The whole array goes in SendPackageMessage.Data at the given offset; its length is not
        /// checked or split here.
        /// </summary>
        bool IForwardHandler.TrySendBigPackage(Guid tr, long offset, byte[] data)
        {
            SendPackageMessage message = new SendPackageMessage();
            message.Guid = tr;
            message.Offset = offset;
            message.Data = data;
            return InvokeBool(PlasticMethods.FwdTrySendBigPackage, message);
        }

        bool IForwardHandler.TryReplicationSetObjectData(
            Guid tr, RepId repId, DataPacket data, bool bCheckDataExists)
        {
            ReplicationSetObjectDataMessage message = new ReplicationSetObjectDataMessage();
            message.Guid = tr;
            message.RepId = repId;
            message.Data = data;
            message.CheckDataExists = bCheckDataExists;
            return InvokeBool(PlasticMethods.FwdTryReplicationSetObjectData, message);
        }

        /// <summary>
        /// Sends the transaction Guid with a ReplicationStatus.RequestSource and returns the
        /// ReplicationStatus that the response message holds.
        /// </summary>
        ReplicationStatus IForwardHandler.TryGetStatus(
            Guid tr, ReplicationStatus.RequestSource source)
        {
            GetStatusMessage message = new GetStatusMessage();
            message.Guid = tr;
            message.Source = source;

            ReplicationStatusResponseMessage response = new ReplicationStatusResponseMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.FwdTryGetStatus, message, response);
            return response.ReplicationStatus;
        }

        /// <summary>
        /// Cancel and finish both send a GuidMessage and differ only in the PlasticMethods value,
        /// so the method id alone tells them apart.
        /// </summary>
        bool IForwardHandler.TryCancel(Guid tr)
        {
            GuidMessage message = new GuidMessage();
            message.Guid = tr;
            return InvokeBool(PlasticMethods.FwdTryCancel, message);
        }

        bool IForwardHandler.TryFinish(Guid tr)
        {
            GuidMessage message = new GuidMessage();
            message.Guid = tr;
            return InvokeBool(PlasticMethods.FwdTryFinish, message);
        }

        /// <summary>
        /// Shared path for every bool-returning call. Each call gets a fresh BoolResponseMessage,
        /// so no result from an earlier call can be returned, and the result is its Response field
        /// after Invoke.
        /// </summary>
        bool InvokeBool(PlasticMethods method, INetworkMessage message)
        {
            BoolResponseMessage response = new BoolResponseMessage();
            mInvokeMethod.Invoke(mServer, method, message, response);
            return response.Response;
        }

        /// <summary>
        /// Hands out the same invoker given to the constructor, for example so a caller can read
        /// its sent and received byte counts.
        /// </summary>
        IInvokeMethod IPlasticProtocolProxy.GetInvokeMethod()
        {
            return mInvokeMethod;
        }

        /// <summary>
        /// Target server of every call, set once in the constructor.
        /// </summary>
        readonly PlasticServer mServer;
        readonly IInvokeMethod mInvokeMethod;
    }
}
