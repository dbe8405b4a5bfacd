/*
 * Classifies each PlasticMethods value into the retry category that InvokeMethodRetry uses for it:
 * Read, Write or DontRetry. The classification is a single switch with no state, so the result
 * depends only on the method passed in. Any method not named in a case falls through to Read. To
 * change how a call is retried, move its case to a different group. Each enum value can appear in
 * only one case label, because the compiler rejects duplicate labels.
 */
using System.Net.Sockets;

using Codice.LogWrapper;

using PlasticPipe.PlasticProtocol.Client;
using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.Client
{
    /// <summary>
    /// Holds no state; its single static method can be called from any thread.
    /// </summary>
    public class GetMethodRetryType
    {
        /// <summary>
        /// Example: GetStatus returns Read, SendPackage returns Write, and FwdTryGetStatus returns
        /// DontRetry.
        /// </summary>
        public static InvokeMethodRetry.RetryType Get(PlasticMethods method)
        {
            switch (method)
            {
               // These queries and transfers that fetch data are grouped as Read, which is the
               // same value the default gives.
               case PlasticMethods.GetChangesetsOnBranch:
               case PlasticMethods.ResolveChangeset:
               case PlasticMethods.GetUtcTimestamp:
               case PlasticMethods.StartImportPackage:
               case PlasticMethods.GetStatus:
               case PlasticMethods.GetPushedFileRevisions:
               case PlasticMethods.GetPackage:
               case PlasticMethods.GetObjectData:
               case PlasticMethods.GetObjectsData:
               case PlasticMethods.NetworkBenchmarkDownload:
               case PlasticMethods.ContactServer:
               case PlasticMethods.GetRepositoryList:
               case PlasticMethods.GetPurgeReport:
               case PlasticMethods.GetPurgeHistory:
               case PlasticMethods.GetReplicationSyncStatus:
                  return InvokeMethodRetry.RetryType.Read;

               // Uploads and package sends are grouped as Write, which sets them apart from their
               // download counterparts above.
               case PlasticMethods.NetworkBenchmarckUpload:
               case PlasticMethods.SendPackage:
                  return InvokeMethodRetry.RetryType.Write;

               // The transaction keep-alive calls are classed as Read, even though they act on a
               // server-side transaction.
               case PlasticMethods.KeepTransactionAlive:
               case PlasticMethods.RestoreTransactionAlive:
                  return InvokeMethodRetry.RetryType.Read;

               // Calls that store object data or finish a transfer are classed as Write.
               // StartGetPackage is in this group even though GetPackage is Read.
               case PlasticMethods.ReplicationSetObjectData:
               case PlasticMethods.ImportPackage:
               case PlasticMethods.Finish:
               case PlasticMethods.StartGetPackage:
               case PlasticMethods.SetObjectData:
               case PlasticMethods.SetObjectsData:
               case PlasticMethods.SetObjectsDataPacket:
                  return InvokeMethodRetry.RetryType.Write;

               // Revision, repository, query and review lookups; listing them here gives the same
               // Read result that an unlisted method would get.
               case PlasticMethods.GetRevisionsInfo:
               case PlasticMethods.ResolveRevSpec:
               case PlasticMethods.GetTriggerList:
               case PlasticMethods.GetRepositoryInfoByRepId:
               case PlasticMethods.GetRepositoryInfoByName:
               case PlasticMethods.GetChangesetTree:
               case PlasticMethods.ExecuteSimpleQuery:
               case PlasticMethods.GetReviewers:
               case PlasticMethods.GetReviewsByTypeId:
                  return InvokeMethodRetry.RetryType.Read;

               // Only UpdateReviewer is Write among the review calls. The other review changes,
               // such as AddReviewer, are in the DontRetry group below.
               case PlasticMethods.UpdateReviewer:
                  return InvokeMethodRetry.RetryType.Write;

               // Cloud workspace and Belbenex connection changes get DontRetry, whereas the
               // matching list and get calls just below get Read.
               case PlasticMethods.CreateCloudWorkspace:
               case PlasticMethods.ShareCloudWorkspace:
               case PlasticMethods.DeleteCloudWorkspace:
               case PlasticMethods.CreateBelbenexConnection:
               case PlasticMethods.DeleteBelbenexConnection:
               case PlasticMethods.UpdateBelbenexConnectionLocation:
               case PlasticMethods.UpdateBelbenexConnectionMetadata:
               case PlasticMethods.DeleteCloudWorkspaceShare:
                  return InvokeMethodRetry.RetryType.DontRetry;

               case PlasticMethods.GetCloudWorkspaceShare:
               case PlasticMethods.GetCloudWorkspaceShares:
               case PlasticMethods.ListCloudWorkspaces:
               case PlasticMethods.GetBelbenexConnections:
               case PlasticMethods.GetBelbenexConnectionMetadata:
                  return InvokeMethodRetry.RetryType.Read;

               // This is the largest group, and every method in it maps to DontRetry. It covers
               // repository, branch, trigger, attribute, label, review, permission, lock, purge
               // and check-in changes, and every Fwd-prefixed method.
               case PlasticMethods.CreateRepository:
               case PlasticMethods.CreateRepositoryWithGuid:
               case PlasticMethods.AddRepository:
               case PlasticMethods.DeleteRepository:
               case PlasticMethods.RenameRepository:
               case PlasticMethods.RepCommitTransaction:
               case PlasticMethods.RepRollbackTransaction:
               case PlasticMethods.CreateBranch:
               case PlasticMethods.CreateBranchWithUtcTicks:
               case PlasticMethods.DeleteBranch:
               case PlasticMethods.RenameBranch:
               case PlasticMethods.UpdateBranchHead:
               case PlasticMethods.HideBranches:
               case PlasticMethods.UnhideBranches:
               case PlasticMethods.CreateTrigger:
               case PlasticMethods.DeleteTrigger:
               case PlasticMethods.UpdateTrigger:
               case PlasticMethods.ExecuteAfterTrigger:
               case PlasticMethods.CreateAttribute:
               case PlasticMethods.DeleteAttribute:
               case PlasticMethods.RenameAttribute:
               case PlasticMethods.AddAttributesToObjects:
               case PlasticMethods.DeleteAttributeFromObject:
               case PlasticMethods.UpdateLicense:
               case PlasticMethods.ExecuteAdminCommand:
               case PlasticMethods.CreateMarker:
               case PlasticMethods.CreateMarkerWithUtcTimeTicks:
               case PlasticMethods.DeleteMarker:
               case PlasticMethods.RenameMarker:
               case PlasticMethods.MarkChangeset:
               case PlasticMethods.Unlock:
               case PlasticMethods.CreateReview:
               case PlasticMethods.DeleteReview:
               case PlasticMethods.EditReview:
               case PlasticMethods.CreateComment:
               case PlasticMethods.DeleteComment:
               case PlasticMethods.EditComment:
               case PlasticMethods.CreateCodeReviewComment:
               case PlasticMethods.CreateCodeReviewCommentReply:
               case PlasticMethods.SetCodeReviewCommentAppliedInChangeset:
               case PlasticMethods.AddReviewer:
               case PlasticMethods.RemoveReviewer:
               case PlasticMethods.EditReviewTitle:
               case PlasticMethods.EditMergeRequestStatus:
               case PlasticMethods.EditMergeRequestDestinationBranch:
               case PlasticMethods.RemoveFilesData:
               case PlasticMethods.TryCheckIn:
               case PlasticMethods.CheckIn:
               case PlasticMethods.CheckInChangedTree:
               case PlasticMethods.UpdateObject:
               case PlasticMethods.MergeTo:
               case PlasticMethods.ArchiveData:
               case PlasticMethods.UnarchiveData:
               case PlasticMethods.MoveChangeset:
               case PlasticMethods.DeleteChangeset:
               case PlasticMethods.ResetRepositoryDateIfEmpty:
               case PlasticMethods.AddLockRule:
               case PlasticMethods.LockItems:
               case PlasticMethods.EditLockedItems:
               case PlasticMethods.RegisterPurgeRequest:
               case PlasticMethods.TryExecutePurge:
               case PlasticMethods.TryUnregisterPurgeRequest:
               case PlasticMethods.SetPermissions:
               case PlasticMethods.RemovePermissions:
               case PlasticMethods.RemoveInheritance:
               case PlasticMethods.AddInheritance:
               case PlasticMethods.ReplaceInheritance:
               case PlasticMethods.SetOwner:
               case PlasticMethods.ActivateUser:
               case PlasticMethods.DeactivateUser:
               case PlasticMethods.CreateSecuredPath:
               case PlasticMethods.UpdateSecuredPath:
               case PlasticMethods.DeleteSecuredPath:
               // Cancel is classed as DontRetry together with the state-changing calls.
               case PlasticMethods.Cancel:
               case PlasticMethods.FilterBranchesCandidates:
               case PlasticMethods.StartFetch:
               case PlasticMethods.StartPush:
               // The forwarded calls are DontRetry even when the direct form is Read, as with
               // FwdTryGetStatus against GetStatus, or FwdContactServer against ContactServer.
               case PlasticMethods.FwdContactServer:
               case PlasticMethods.FwdInstallServerCertificate:
               case PlasticMethods.FwdSetServerEncryption:
               case PlasticMethods.FwdTryRepCommitTransaction:
               case PlasticMethods.FwdTryRepRollbackTransaction:
               case PlasticMethods.FwdTryGetChangesetInfoByNumber:
               case PlasticMethods.FwdTryExecuteAfterTrigger:
               case PlasticMethods.FwdTryImportPackage:
               case PlasticMethods.FwdTryGetBigPackage:
               case PlasticMethods.FwdTrySendBigPackage:
               case PlasticMethods.FwdTryReplicationSetObjectData:
               case PlasticMethods.FwdTryGetStatus:
               case PlasticMethods.FwdTryCancel:
               case PlasticMethods.FwdTryFinish:
                  return InvokeMethodRetry.RetryType.DontRetry;
            }

            // Reached only by values with no case label, so a newly added method is treated as
            // Read until it is listed.
            return InvokeMethodRetry.RetryType.Read;
        }
    }
}
