/*
 * Routes forwarding and replication requests that arrive over the Plastic protocol to an
 * IForwardHandler, and wraps each result in a reply message. A dispatcher asks Handles whether a
 * method code falls in the range from FwdContactServer to FwdTryFinish, then calls ProcessMessage.
 * ProcessMessage switches on the code and hands off to one private method per request. Every such
 * method keeps the same order: deserialize the request message from the reader, call
 * finished.Notify, call the handler with the message fields, then build the reply. Requests whose
 * handler returns nothing get an empty VoidMessage, and most Try requests answer with a
 * BoolResponseMessage carrying the handler's result.
 */
using System;
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.PlasticProtocol.Server.Stubs
{
    /// <summary>
    /// The handler and the method range are the only fields. Both are set in the constructor and no
    /// method writes them afterwards, so handling a request changes no state in this stub.
    /// </summary>
    internal class ForwardHandlerStub : IStub
    {
        /// <summary>
        /// The range bounds are the first and last forward method codes. Handles accepts a code
        /// only if MethodRange.Contains places it within these two bounds, so a new Fwd method must
        /// have a code that fits this range.
        /// </summary>
        internal ForwardHandlerStub(Codice.CM.Interfaces.IForwardHandler handler)
        {
            mForwardHandler = handler;
            mMethodRange = new MethodRange();
            mMethodRange.Begin = PlasticMethods.FwdContactServer;
            mMethodRange.End = PlasticMethods.FwdTryFinish;
        }

        public bool Handles(PlasticMethods method)
        {
            return mMethodRange.Contains(method);
        }

        /// <summary>
        /// Any code without a case returns null, including a code that Handles accepted but the
        /// switch does not list. In that case the caller gets null instead of an exception.
        /// </summary>
        public INetworkMessage ProcessMessage(
            PlasticMethods method,
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            switch (method)
            {
                case PlasticMethods.FwdContactServer:
                    return ContactServer(reader, finished);
                case PlasticMethods.FwdInstallServerCertificate:
                    return InstallServerCertificate(reader, finished);
                case PlasticMethods.FwdSetServerEncryption:
                    return SetServerEncryption(reader, finished);
                case PlasticMethods.FwdTryRepCommitTransaction:
                    return TryRepCommitTransaction(reader, finished);
                case PlasticMethods.FwdTryRepRollbackTransaction:
                    return TryRepRollbackTransaction(reader, finished);
                case PlasticMethods.FwdTryGetChangesetInfoByNumber:
                    return TryGetChangesetInfoByCsetNumber(reader, finished);
                case PlasticMethods.FwdTryExecuteAfterTrigger:
                    return TryExecuteAfterTrigger(reader, finished);
                case PlasticMethods.FwdTryImportPackage:
                    return TryImportPackage(reader, finished);
                case PlasticMethods.FwdTryGetBigPackage:
                    return TryGetBigPackage(reader, finished);
                case PlasticMethods.FwdTrySendBigPackage:
                    return TrySendBigPackage(reader, finished);
                case PlasticMethods.FwdTryReplicationSetObjectData:
                    return TryReplicationSetObjectData(reader, finished);
                case PlasticMethods.FwdTryGetStatus:
                    return TryGetStatus(reader, finished);
                case PlasticMethods.FwdTryCancel:
                    return TryCancel(reader, finished);
                case PlasticMethods.FwdTryFinish:
                    return TryFinish(reader, finished);
                default:
                    return null;
            }
        }

        /// <summary>
        /// Notify runs after the whole request is read and before the handler runs, so the handler
        /// call never touches the reader. The reply is an empty VoidMessage once ContactServer
        /// returns. If the handler throws, the exception propagates and no reply is built.
        /// </summary>
        INetworkMessage ContactServer(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            StringMessage recvMsg = new StringMessage();
            recvMsg.Deserialize(reader);

            finished.Notify();

            mForwardHandler.ContactServer(recvMsg.Str);

            VoidMessage replyMsg = new VoidMessage();
            return replyMsg;
        }

        INetworkMessage InstallServerCertificate(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            InstallServerCertificateMessage recvMsg = new InstallServerCertificateMessage();
            recvMsg.Deserialize(reader);

            finished.Notify();

            mForwardHandler.InstallServerCertificate(recvMsg.CertificateInfo, recvMsg.AddToStore);

            return new VoidMessage();
        }

        INetworkMessage SetServerEncryption(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            SetServerEncryptionMessage recvMsg = new SetServerEncryptionMessage();
            recvMsg.Deserialize(reader);

            finished.Notify();

            mForwardHandler.SetServerEncryption(recvMsg.Server, recvMsg.Encryption, recvMsg.Password);

            return new VoidMessage();
        }

        /// <summary>
        /// Returns the handler's bool for committing the transaction identified by TrId. The
        /// rollback method below has the same shape and differs only in the handler method it
        /// calls.
        /// </summary>
        INetworkMessage TryRepCommitTransaction(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            RepCommitTransactionMessage recvMsg = new RepCommitTransactionMessage();
            recvMsg.Deserialize(reader);

            finished.Notify();

            BoolResponseMessage replyMsg = new BoolResponseMessage();
            replyMsg.Response = mForwardHandler.TryRepCommitTransaction(
                recvMsg.TrId);

            return replyMsg;
        }

        INetworkMessage TryRepRollbackTransaction(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            RepRollbackTransactionMessage recvMsg = new RepRollbackTransactionMessage();
            recvMsg.Deserialize(reader);

            finished.Notify();

            BoolResponseMessage replyMsg = new BoolResponseMessage();
            replyMsg.Response = mForwardHandler.TryRepRollbackTransaction(
                recvMsg.TrId);

            return replyMsg;
        }

        /// <summary>
        /// The ChangesetInfo from the handler is put into the reply as it is. A null result is sent
        /// as the reply's CsetInfo with no check here.
        /// </summary>
        INetworkMessage TryGetChangesetInfoByCsetNumber(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetChangesetInfoByCsetNumberMessage recvMsg = new GetChangesetInfoByCsetNumberMessage();
            recvMsg.Deserialize(reader);

            finished.Notify();

            ChangesetInfo csetInfo = mForwardHandler.TryGetChangesetInfo(
                recvMsg.RepId, recvMsg.CsetNumber);

            ChangesetInfoResponseMessage replyMsg = new ChangesetInfoResponseMessage();
            replyMsg.CsetInfo = csetInfo;
            return replyMsg;
        }

        INetworkMessage TryExecuteAfterTrigger(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            ExecuteAfterTriggerMessage recvMsg = new ExecuteAfterTriggerMessage();
            recvMsg.Deserialize(reader);

            finished.Notify();

            BoolResponseMessage replyMsg = new BoolResponseMessage();
            replyMsg.Response = mForwardHandler.TryExecuteAfterTrigger(
                recvMsg.GUID);
            return replyMsg;
        }

        /// <summary>
        /// The destination repository id, translation mode, translation table and Timespan are
        /// passed straight to the handler. None of them is validated in this method.
        /// </summary>
        INetworkMessage TryImportPackage(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            ImportPackageMessage recvMsg = new ImportPackageMessage();
            recvMsg.Deserialize(reader);

            finished.Notify();

            BoolResponseMessage replyMsg = new BoolResponseMessage();
            replyMsg.Response = mForwardHandler.TryImportPackage(
                recvMsg.DstRepId, recvMsg.TranslationMode,
                recvMsg.TranslationTable, recvMsg.Timespan);
            return replyMsg;
        }

        /// <summary>
        /// Fetches the part of a package given by Guid, Offset and Size, and returns the handler's
        /// byte array unchanged in a ByteArrayMessage. TrySendBigPackage below is the upload side,
        /// with the same Guid and Offset addressing and Data in place of Size.
        /// </summary>
        INetworkMessage TryGetBigPackage(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetPackageMessage recvMsg = new GetPackageMessage();
            recvMsg.Deserialize(reader);

            finished.Notify();

            byte[] array = mForwardHandler.TryGetBigPackage(
                recvMsg.Guid, recvMsg.Offset, recvMsg.Size);

            ByteArrayMessage replyMsg = new ByteArrayMessage();
            replyMsg.ByteArray = array;
            return replyMsg;
        }

        INetworkMessage TrySendBigPackage(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            SendPackageMessage recvMsg = new SendPackageMessage();
            recvMsg.Deserialize(reader);

            finished.Notify();

            BoolResponseMessage replyMsg = new BoolResponseMessage();
            replyMsg.Response = mForwardHandler.TrySendBigPackage(
                recvMsg.Guid, recvMsg.Offset, recvMsg.Data);
            return replyMsg;
        }

        /// <summary>
        /// The finally block releases the Data buffer after the handler returns or throws, so this
        /// method takes care of releasing it once deserialization has succeeded. If Deserialize
        /// itself throws, the try is never entered and nothing is released here.
        /// </summary>
        INetworkMessage TryReplicationSetObjectData(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            ReplicationSetObjectDataMessage recvMsg = new ReplicationSetObjectDataMessage();
            recvMsg.Deserialize(reader);

            finished.Notify();

            try
            {
                BoolResponseMessage replyMsg = new BoolResponseMessage();
                replyMsg.Response = mForwardHandler.TryReplicationSetObjectData(
                    recvMsg.Guid, recvMsg.RepId, recvMsg.Data, recvMsg.CheckDataExists);
                
                return replyMsg;
            }
            finally
            {
                if (recvMsg.Data != null)
                    recvMsg.Data.ReleaseBuffer();
            }
        }

        /// <summary>
        /// Passes both Guid and Source from the request to the handler, and returns its
        /// ReplicationStatus unchanged in the reply.
        /// </summary>
        INetworkMessage TryGetStatus(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetStatusMessage recvMsg = new GetStatusMessage();
            recvMsg.Deserialize(reader);

            finished.Notify();

            Codice.CM.Common.Replication.ReplicationStatus outStatus =
                mForwardHandler.TryGetStatus(recvMsg.Guid, recvMsg.Source);

            ReplicationStatusResponseMessage replyMsg = new ReplicationStatusResponseMessage();
            replyMsg.ReplicationStatus = outStatus;
            return replyMsg;
        }

        /// <summary>
        /// TryCancel and TryFinish both read only a Guid and return the handler's bool. They differ
        /// only in which handler method they call.
        /// </summary>
        INetworkMessage TryCancel(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GuidMessage recvMsg = new GuidMessage();
            recvMsg.Deserialize(reader);

            finished.Notify();

            BoolResponseMessage replyMsg = new BoolResponseMessage();
            replyMsg.Response = mForwardHandler.TryCancel(recvMsg.Guid);

            return replyMsg;
        }

        INetworkMessage TryFinish(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GuidMessage recvMsg = new GuidMessage();
            recvMsg.Deserialize(reader);

            finished.Notify();

            BoolResponseMessage replyMsg = new BoolResponseMessage();
            replyMsg.Response = mForwardHandler.TryFinish(recvMsg.Guid);

            return replyMsg;
        }

        /// <summary>
        /// Set once in the constructor and read by Handles for every method check.
        /// </summary>
        readonly MethodRange mMethodRange;
        readonly Codice.CM.Interfaces.IForwardHandler mForwardHandler;
    }
}
