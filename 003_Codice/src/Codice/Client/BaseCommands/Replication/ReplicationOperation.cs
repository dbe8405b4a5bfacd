using System;
using System.Threading;

using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Interfaces;

namespace Codice.Client.BaseCommands.Replication
{
    /// <summary>
    /// Base for push/pull operations. It holds the server handler, the transfer id and the latest
    /// status, and guards status and the finished and canceled flags with mLock.
    /// </summary>
    public class ReplicationOperation
    {
        #region Public Constructors

        public ReplicationOperation(ICmdNotifier notifier)
        {
            mCmdNotifier = notifier;
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets the handler that is being used for the replication.
        /// </summary>
        protected IReplicationHandler ReplHandler
        {
            get { return mReplHandler; }
        }

        /// <summary>
        /// Gets the server that is being used for the replication.
        /// </summary>
        public string Server
        {
            get { return mServer; }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Returns the status of a replication. If the operation is no longer running,
        /// the status is marked as finished unless it was abandoned or failed.
        /// </summary>
        /// <returns>The replication status</returns>
        public virtual ReplicationStatus GetStatus()
        {
            lock (mLock)
            {
                // Once the operation stops running, any status other than abandoned or error is
                // reported as finished. This holds even when no status was ever received from the
                // server.
                if (!IsRunningOperation())
                {
                    if (mStatus == null)
                        mStatus = new ReplicationStatus();

                    if (mStatus.Status == EnumReplicationStatus.OperationAbandoned ||
                        mStatus.Status == EnumReplicationStatus.Error)
                        return mStatus;

                    mStatus.Status = EnumReplicationStatus.OperationFinished;
                }
                return mStatus;
            }
        }

        /// <summary>
        /// Cancel a the replication operation. If the replication operation was already
        /// started and it is still running on the server, it will notify the server to cancel it.
        /// </summary>
        public virtual void Cancel()
        {
            // The status is marked abandoned and the cancel flag is set before contacting the
            // server, so a running WaitLoop stops on its next pass even if the server call fails.
            DoCancel();
            SetOperationAsCanceled();

            // Notify the server to cancel the transfer.
            if (mReplHandler == null)
                return;

            // An empty id means the transfer was never started on the server, so there is nothing
            // there to cancel.
            if (mTrId == Guid.Empty)
                return;

            mReplHandler.Cancel(mTrId);
        }

        #endregion

        #region Protected Methods

        /// <summary>
        /// Initializes the replication handler for the given server.
        /// </summary>
        /// <param name="server"></param>
        protected void InitReplHandler(String server)
        {
            // The call context is captured so that DoCancel can restore it when Cancel runs on a
            // thread without an initialized context.
            mCtx = CmCallContext.Current.Get();
            mServer = server;
            // The handler is built for the dedicated server address, while Server keeps the name
            // the caller passed in.
            server = CmConnection.Get().GetDedicatedServer(server);
            mReplHandler = CmConnection.Get().GetReplicationHandler(server);
        }

        /// <summary>
        /// Stores the id of the started replication.
        /// </summary>
        /// <param name="trId"></param>
        protected void SetTrId(Guid trId)
        {
            mCtx = CmCallContext.Current.Get();
            mTrId = trId;
        }

        /// <summary>
        /// Notify to command notifier the operaiton message status
        /// </summary>
        /// <param name="msg"></param>
        protected void NotifyMessage(string msg)
        {
            if (mCmdNotifier == null)
                return;

            mCmdNotifier.NotifyMessage(msg);
        }

        /// <summary>
        /// returns the replication id of the operation.
        /// </summary>
        protected Guid TrId
        {
            get { return mTrId; }
        }

        /// <summary>
        /// Return the replication status of an ongoing replication.
        /// </summary>
        /// <param name="finalStatus"></param>
        /// <returns></returns>
        protected ReplicationStatus WaitLoop(EnumReplicationStatus finalStatus)
        {
            ReplicationStatus status = null;

            // The poll interval starts at 100 ms and grows by 50 ms each pass up to
            // mStatusUpdateInterval. For example it goes 100, 150, 200 and so on, reaching the
            // 2000 ms cap after 38 passes.
            int nInterval = 100;

            do
            {
                Thread.Sleep(nInterval);
                nInterval += 50;

                if (nInterval > mStatusUpdateInterval)
                    nInterval = mStatusUpdateInterval;

                // If the user cancels before the first poll, status is still null. The loop
                // condition would then throw, so callers must expect that case.
                if (IsCanceledByUser())
                {
                    break;
                }

                SetStatus(ReplHandler.GetStatus(mTrId, ReplicationStatus.RequestSource.Client));
                status = GetStatus();

                if (mCmdNotifier != null)
                    mCmdNotifier.DisplayObject(status);

                if (status.Progress > 0)
                {
                    string unit = "%";

                    // Stages ordered before PushingAttributes report a count of objects, and
                    // later stages report a percentage.
                    if (status.Status < EnumReplicationStatus.PushingAttributes)
                        unit = "objects";

                    string msg = string.Format("{0}. {1} {2}",
                        status.Status.ToString(),
                        status.Progress,
                        unit);

                    if (status.Status == EnumReplicationStatus.FetchingFinished)
                        msg = Progress.GetMetadataTransferProgress(status);

                    NotifyMessage(msg);
                }
                else
                    NotifyMessage(string.Format("{0}", status.Status.ToString()));
            }
            // The loop stops on the expected final status, on an error or on abandonment. It keeps
            // polling forever if the server never reaches one of these.
            while (status.Status != finalStatus &&
                status.Status != EnumReplicationStatus.Error &&
                status.Status != EnumReplicationStatus.OperationAbandoned);

            return status;
        }

        /// <summary>
        /// Set the operation as started
        /// </summary>
        protected void SetOperationAsStarted()
        {
            lock (mLock)
            {
                mbFinishedOperation = false;
            }
        }

        /// <summary>
        /// Set the operation as finished.
        /// </summary>
        protected void SetOperationAsFinished()
        {
            lock (mLock)
            {
                mbFinishedOperation = true;
            }
        }

        /// <summary>
        /// Check if there is an operation running.
        /// </summary>
        /// <returns>True if the operation is ongoing</returns>
        protected bool IsRunningOperation()
        {
            lock (mLock)
            {
                return !mbFinishedOperation;
            }
        }

        /// <summary>
        /// Check if the user canceled the operation.
        /// </summary>
        /// <returns>True if the user canceled the replication</returns>
        protected bool IsCanceledByUser()
        {
            lock (mLock)
            {
                return mbCanceledByUser;
            }
        }

        /// <summary>
        /// Notify to the replication that the operation was finished.
        /// </summary>
        protected void Finish()
        {
            if (ReplHandler == null)
                return;

            ReplHandler.Finish(mTrId);
        }

        /// <summary>
        /// Cancel the replication when it has not started. It sets the
        /// status info in a canceled state.
        /// </summary>
        protected void DoCancel()
        {
            // Cancel can arrive from another thread, such as a UI thread, whose call context is
            // uninitialized. The captured context is restored there.
            if (!CmCallContext.Current.IsInitialized())
                CmCallContext.Current.Set(mCtx);

            // This write is done without mLock, unlike SetStatus.
            if (mStatus == null)
                mStatus = new ReplicationStatus();

            mStatus.Status = EnumReplicationStatus.OperationAbandoned;
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Sets the replication status.
        /// </summary>
        /// <param name="status"></param>
        protected void SetStatus(ReplicationStatus status)
        {
            lock (mLock)
            {
                mStatus = status;
            }
        }

        /// <summary>
        /// Sets the command operation as canceled.
        /// </summary>
        private void SetOperationAsCanceled()
        {
            lock (mLock)
            {
                mbCanceledByUser = true;
            }
        }

        private static class Progress
        {
            internal static string GetMetadataTransferProgress(ReplicationStatus status)
            {
                string progressPrefix = "Metadata transfer";

                // A Progress value of 100 or less is a percentage. Larger values are byte counts.
                if (status.Progress <= 100)
                {
                    return string.Format(
                        "{0}. {1} %",
                        progressPrefix,
                        status.Progress);
                }

                // When CreatedAttributeReals is 101, CreatedACLs holds the total size, so the text
                // shows "done / total". Otherwise only the bytes done are shown.
                if ((status.Info != null) && (status.Info.CreatedAttributeReals == 101))
                {
                    return string.Format(
                        "{0}. {1}",
                        progressPrefix,
                        SizeConverter.ConvertToSizeString(status.Progress) + " / " +
                        SizeConverter.ConvertToSizeString(status.Info.CreatedACLs));
                }

                return string.Format("{0}. {1}",
                        progressPrefix,
                        SizeConverter.ConvertToSizeString(status.Progress));
            }
        }

        #endregion

        #region Protected Members

        protected readonly object mLock = new object();

        protected ReplicationStatus mStatus;

        protected ICmdNotifier mCmdNotifier;

        #endregion

        #region Private Members

        /// <summary>
        /// Set the time, in milliseconds, to update the information about the status.
        /// </summary>
        private int mStatusUpdateInterval = 2000;

        /// <summary>
        /// Repository manager handler.
        /// </summary>
        private IReplicationHandler mReplHandler = null;

        /// <summary>
        /// Replication operation identifier.
        /// </summary>
        private Guid mTrId = Guid.Empty;

        /// <summary>
        /// If the user cancels the operation through the UI,
        /// it will be marked as true.
        /// </summary>
        private bool mbCanceledByUser = false;

        private string mServer;

        private CmCallContext mCtx;

        private bool mbFinishedOperation;

        #endregion
    }
}
