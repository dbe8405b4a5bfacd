/*
 * Exports a range of changesets from a branch on the source server into a local package file. Run
 * starts a package transaction on the server and waits for the fetch phase to end. It then
 * downloads the remote package and writes its data through a ReplicateCreatePackage. While the
 * status is IntroducingData, GetStatus takes its progress from the package creator and Cancel
 * stops the creator. In every other phase both methods defer to the base class. Any failure in Run
 * cancels the operation and rethrows, and the finally block marks the operation finished and
 * clears the current transaction.
 */
using System;
using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Interfaces;
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.Utils;

namespace Codice.Client.BaseCommands.Replication
{
    public class ExportPackageOperation : ReplicationOperation
    {
        public ExportPackageOperation(
            ICmdNotifier notifier)
            : base(notifier)
        {
        }

        public void Run(
            RepositoryInfo srcRepInfo,
            Guid srcBranch,
            long srcCset,
            long endCset,
            bool bFetchACLs,
            string packageFile,
            int packageVersion)
        {
            SetOperationAsStarted();

            try
            {
                InitReplHandler(srcRepInfo.Server);

                // The server builds the package from these settings, covering changesets srcCset
                // through endCset, with CreatePackage set to true.
                ReplicationParameters replParams = new ReplicationParameters();
                replParams.FetchAcls = bFetchACLs;
                replParams.StartChangeset = srcCset;
                replParams.EndChangeset = endCset;
                replParams.CreatePackage = true;

                Guid trId = ReplHandler.StartGetPackage(
                    srcRepInfo, srcBranch, replParams, packageVersion);

                SetTrId(trId);

                // An Error status rethrows the server's exception. OperationAbandoned returns
                // before the package creator is built, so nothing is downloaded.
                ReplicationStatus status = WaitLoop(
                    EnumReplicationStatus.FetchingFinished);

                if (status.Status == EnumReplicationStatus.Error)
                    throw status.ErrorException;

                if (status.Status == EnumReplicationStatus.OperationAbandoned)
                    return;

                // mPackageCreator is assigned before the status becomes IntroducingData, because
                // GetStatus and Cancel dereference it only in that phase.
                mPackageCreator = new ReplicateCreatePackage(srcRepInfo, mCmdNotifier);
                mPackageCreator.DownloadRemotePackage(TrId, ReplHandler, packageFile);
                
                // This reuses the status object that WaitLoop returned, so from here on GetStatus
                // reports the creator's progress and Cancel goes to the creator.
                status.Status = EnumReplicationStatus.IntroducingData;
                SetStatus(status);

                mPackageCreator.DownloadData(packageFile);
            }
            catch (Exception)
            {
                Cancel();
                throw;
            }
            finally
            {
                SetOperationAsFinished();
                CmCallContext.Current.CleanCurrentTransaction();
            }
        }

        public override ReplicationStatus GetStatus()
        {
            // A null, finished or abandoned status is returned unchanged. Only the IntroducingData
            // phase has its progress overwritten.
            ReplicationStatus status = base.GetStatus();
            if (status == null ||
                status.Status == EnumReplicationStatus.OperationFinished ||
                status.Status == EnumReplicationStatus.OperationAbandoned)
                return status;

            if (status.Status == EnumReplicationStatus.IntroducingData)
            {
                status.Progress = mPackageCreator.GetProgress();
            }

            return status;
        }

        public override void Cancel()
        {
            // The status is read before the lock is taken. A null status means nothing has
            // started, so there is nothing to cancel.
            ReplicationStatus status = base.GetStatus();

            if (status == null)
                return;

            lock (mLock)
            {
                // During IntroducingData, DoCancel and the creator's Cancel replace base.Cancel,
                // and the early return skips base.Cancel.
                if (status.Status == EnumReplicationStatus.IntroducingData)
                {
                    DoCancel();

                    mPackageCreator.Cancel();

                    return;
                }
            }

            base.Cancel();
        }

        ReplicateCreatePackage mPackageCreator;
    }
}
