/*
 * Imports a package file into a destination repository on its server. Run checks that the file
 * exists, creates a ReplicateImportPackage, and then, under mLock, either abandons the operation
 * if Cancel has already run or marks the transaction as initialized. The import itself starts a
 * server import transaction, uploads the metadata part of the package, asks the server to import
 * it, and waits for PushingFinished. It then sends the data part while the status reports
 * IntroducingData progress from mImport. Cancel and Run coordinate through mLock with the
 * mbCancelled and mbInitializedTransaction flags.
 */
using System;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.CM.Common.Serialization.Replication;
using Codice.Utils;

namespace Codice.Client.BaseCommands.Replication
{
    public class ImportPackageOperation : ReplicationOperation
    {
        public ImportPackageOperation(
            ICmdNotifier notifier)
            : base(notifier)
        {
        }

        public void Run(
            RepositoryInfo dstRepInfo,
            string packageMetadataFile,
            EnumReplicationSEIDTranslationMode translationMode,
            SEIDTranslationTable translationTable)
        {
            // The check runs before SetOperationAsStarted, so a missing file throws without
            // starting or finishing the operation.
            if (!File.Exists(packageMetadataFile))
            {
                throw new CmClientException(
                    "ERROR_REPLICATE_PACKAGE_DOESNT_EXIST",
                    packageMetadataFile);
            }

            SetOperationAsStarted();

            try
            {
                InitReplHandler(dstRepInfo.Server);

                mImport = new ReplicateImportPackage(
                    dstRepInfo, ReplHandler, mCmdNotifier);

                // This lock pairs with the one in Cancel. If Cancel runs first, Run sees
                // mbCancelled here and abandons. If Run runs first, it sets
                // mbInitializedTransaction, so a later Cancel also goes through base.Cancel.
                lock (mLock)
                {
                    if(mbCancelled)
                    {
                        SetCancelledStatus();
                        return;
                    }
                    mbInitializedTransaction = true;
                }

                ReplicationImportPackageImpl(dstRepInfo,
                    packageMetadataFile, translationMode,
                    translationTable);
            }
            finally
            {
                SetOperationAsFinished();
            }
        }

        public override ReplicationStatus GetStatus()
        {
            ReplicationStatus status = base.GetStatus();
            if (status == null ||
                status.Status == EnumReplicationStatus.OperationFinished)
                return status;

            if (status.Status == EnumReplicationStatus.IntroducingData)
            {
                status.Progress = mImport.GetProgress();
            }

            return status;
        }

        void ReplicationImportPackageImpl(
            RepositoryInfo dstRepInfo,
            string packageFile,
            EnumReplicationSEIDTranslationMode translationMode,
            SEIDTranslationTable translationTable)
        {
            int tickCount = Environment.TickCount;

            try
            {
                // The transaction id is stored before the upload, so a Cancel during the upload
                // can reach the server transaction.
                Guid trId = ReplHandler.StartImportPackage(dstRepInfo.Id);
                SetTrId(trId);

                UploadPackage(trId, packageFile);

                NotifyMessage(string.Format(
                    "Time uploading metadata package {0} ms",
                    Environment.TickCount - tickCount));

                // The transaction is made current for the ImportPackage call that follows, and the
                // finally block clears it.
                CmCallContext.Current.SetCurrentTransaction(trId);

                // TimeSpan.Zero.Ticks passes 0 as the final argument.
                ReplHandler.ImportPackage(
                    dstRepInfo.Id,
                    translationMode,
                    translationTable,
                    TimeSpan.Zero.Ticks
                );

                // An Error status rethrows the server's exception. OperationAbandoned returns
                // early, but the finally block still closes mImport.
                ReplicationStatus status = WaitLoop(
                    EnumReplicationStatus.PushingFinished);

                if (status.Status == EnumReplicationStatus.Error)
                    throw status.ErrorException;

                if (status.Status == EnumReplicationStatus.OperationAbandoned)
                    return;

                // We've finished sending the metadata package, and we're going
                // to send the data package, which means that we have to start
                // with the progress from 0
                status.Progress = 0;
                status.Status = EnumReplicationStatus.IntroducingData;

                mImport.SendData(trId, packageFile);

                // If a Cancel happened while SendData was running, the flag makes Run return
                // without calling Finish.
                if (mbCancelled)
                    return;

                Finish();
            }
            catch (Exception)
            {
                // Cancel sets mbCancelled and cancels mImport. Because mbInitializedTransaction is
                // already true at this point, it also calls base.Cancel.
                Cancel();
                throw;
            }
            finally
            {
                // mImport is closed on every path once the import starts, including the early
                // returns.
                mImport.Close();
                CmCallContext.Current.CleanCurrentTransaction();
            }
        }

        public override void Cancel()
        {
            lock (mLock)
            {
                // The flag is set inside the lock, so the check in Run either sees it or has
                // already marked the transaction as initialized.
                mbCancelled = true;

                if (mImport != null)
                    mImport.Cancel();

                // Before the transaction is initialized there is nothing on the server to cancel,
                // so only the local status is changed.
                if(!mbInitializedTransaction)
                {
                    SetCancelledStatus();
                    return;
                }
            }
            base.Cancel();
        }

        void SetCancelledStatus()
        {
            // A status object is created if none exists yet, so a Cancel that comes very early
            // still leaves OperationAbandoned for GetStatus to report.
            if (mStatus == null)
                mStatus = new ReplicationStatus();

            mStatus.Status = EnumReplicationStatus.OperationAbandoned;
        }

        void UploadPackage(Guid trId, string packageFile)
        {
            // The reader is opened only to get the metadata size, and it is closed before the
            // upload reads the same file.
            BasePackageReader reader = new BasePackageReader(packageFile);
            uint metadataSize = reader.GetPackageMetadataSize();
            reader.Close();

            // Only the first metadataSize bytes of the file are sent here. The data part goes
            // later through mImport.SendData.
            PackageIO.UploadRemotePackage(trId, ReplHandler, packageFile,
                metadataSize, false,  // no progress
                null);  // no listener
        }

        /// <summary>
        /// This is created in Run, before mbInitializedTransaction is set, so it can still be null
        /// when Cancel checks it.
        /// </summary>
        ReplicateImportPackage mImport;
        bool mbInitializedTransaction = false;
        bool mbCancelled = false;
    }
}
