/*
 * Manages two kinds of transactions. A server transaction is a GUID stored in the current call
 * context and committed or rolled back through a repository server's handler. Workspace
 * transactions are workspace locks of three types: global, main and single. Committing a workspace
 * transaction saves the cached workspace tree, and rolling back discards the tree caches; both
 * first disable the working branch resolver cache. Create calls take the lock, and Commit and
 * Rollback release it in a finally block. While a main lock is held, single-operation commits and
 * rollbacks leave the work to the main one.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Interfaces;

using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.Client.Common.Locks;
using Codice.Client.Common.EventTracking;
using Codice.LogWrapper;

namespace Codice.CM.WorkspaceServer
{
    public class TransactionManager : ITransactionManager
    {
        private TransactionManager()
        {
        }

        public static ITransactionManager Get()
        {
            if (mInstance == null)
                mInstance = new TransactionManager();
            return mInstance;
        }

        public Guid CreateServerTransaction()
        {
            // A user is attached to the call context before the transaction is set; a context that
            // already has a user is left unchanged.
            if (!CmCallContext.Current.IsInitializedWithUser())
                CmConnection.Get().InitCallContextWithDefaultUser();

            // A new GUID is made on each call and replaces any transaction already stored in the
            // context.
            Guid transaction = Guid.NewGuid();

            CmCallContext.Current.SetCurrentTransaction(transaction);
            return transaction;
        }

        public void CreateMainWorkspaceTransaction(
            WorkspaceInfo wkInfo,
            LockingOperationType lockOperation)
        {
            // This takes the main lock, which CommitMainWorkspaceTransaction or
            // RollbackMainWorkspaceTransaction must release.
            WorkspaceLock.LockWorkspace(
                wkInfo, WorkspaceLockTypes.MainOperation, lockOperation);
        }

        public bool ExistsGlobalWorkspaceTransaction(WorkspaceInfo wkInfo)
        {
            return WorkspaceLock.AreAllLocksHeld(
                wkInfo,
                WorkspaceLockTypes.GlobalOperation);
        }

        public bool ExistsMainWorkspaceTransaction(WorkspaceInfo wkInfo)
        {
            return WorkspaceLock.AreAllLocksHeld(
                wkInfo,
                WorkspaceLockTypes.MainOperation);
        }

        public bool ExistsAnyWorkspaceTransaction(WorkspaceInfo wkInfo)
        {
            // The three lock types are combined as flags, so the result is true if any one of them
            // is held.
            return WorkspaceLock.IsAnyLockHeld(
                wkInfo,
                WorkspaceLockTypes.GlobalOperation |
                WorkspaceLockTypes.MainOperation |
                WorkspaceLockTypes.SingleOperation);
        }

        public void CommitMainWorkspaceTransaction(WorkspaceInfo wkInfo)
        {
            // With a null workspace the method returns at once and no lock is touched.
            if (wkInfo == null)
                return;

            try
            {
                DoCommitWorkspaceTransaction(wkInfo);
            }
            finally
            {
                // The main lock is released even when saving throws, and the exception still
                // reaches the caller.
                WorkspaceLock.UnlockWorkspace(
                    wkInfo, WorkspaceLockTypes.MainOperation);
            }
        }

        public void RollbackMainWorkspaceTransaction(WorkspaceInfo wkInfo)
        {
            if (wkInfo == null)
                return;

            try
            {
                DoRollbackWorkspaceTransaction(wkInfo);
            }
            finally
            {
                WorkspaceLock.UnlockWorkspace(
                    wkInfo, WorkspaceLockTypes.MainOperation);
            }
        }

        public void CreateWorkspaceTransaction(
            WorkspaceInfo wkInfo, LockingOperationType lockOperation)
        {
            WorkspaceLock.LockWorkspace(
                wkInfo, WorkspaceLockTypes.SingleOperation, lockOperation);
        }

        public void CommitServerTransaction(string repserver)
        {
            // CleanTransaction runs only if the commit returns normally; a commit that throws
            // leaves the transaction data in the context.
            CommitRepServer(repserver);
            CleanTransaction();
        }

        public void CommitWorkspaceTransaction(WorkspaceInfo wkInfo)
        {
            if (wkInfo == null)
                return;

            // Ignore the commit if the transaction was created by the main
            // operation (such as checkout and update). It will be committed
            // by the main command

            try
            {
                // For example, a single commit during an update that holds the main lock saves
                // nothing here, but its single lock is still released by the finally block.
                if (ExistsMainWorkspaceTransaction(wkInfo))
                    return;

                DoCommitWorkspaceTransaction(wkInfo);
            }
            finally
            {
                WorkspaceLock.UnlockWorkspace(
                    wkInfo, WorkspaceLockTypes.SingleOperation);
            }
        }

        public void RollbackServerTransaction(string repserver)
        {
            // With no call context there is nothing to roll back, and CleanTransaction is skipped
            // too.
            if (CmCallContext.Current.Get() == null)
                return;

            RollbackRepServer(repserver);
            CleanTransaction();
        }

        public void RollbackWorkspaceTransaction(WorkspaceInfo wkInfo)
        {
            if (wkInfo == null)
                return;

            // Ignore the rollback if the transaction was created by the main
            // operation (such as checkout and update). It will be rolled back
            // by the main command

            try
            {
                if (ExistsMainWorkspaceTransaction(wkInfo))
                    return;

                DoRollbackWorkspaceTransaction(wkInfo);
            }
            finally
            {
                WorkspaceLock.UnlockWorkspace(
                    wkInfo, WorkspaceLockTypes.SingleOperation);
            }
        }

        public void LockWorkspace(WorkspaceInfo wkInfo, LockingOperationType lockOperation)
        {
            WorkspaceLock.LockWorkspace(
                wkInfo, WorkspaceLockTypes.GlobalOperation, lockOperation);
        }

        public void UnlockWorkspace(WorkspaceInfo wkInfo)
        {
            WorkspaceLock.UnlockWorkspace(
                wkInfo, WorkspaceLockTypes.GlobalOperation);
        }

        void RollbackRepServer(string repserver)
        {
            // A null or empty server name means no server transaction, so nothing is sent.
            if (repserver == null || repserver == "")
            {
                return;
            }

            if (CmCallContext.Current.Get() == null)
            {
                return;
            }

            // The context is saved before the handler call; the finally block clears the current
            // transaction and then sets this saved context as current again.
            CmCallContext callContext = CmCallContext.Current.Get();
            Guid transaction = CmCallContext.Current.GetCurrentTransaction();

            try
            {
                IRepositoryHandler repHandler = CmConnection.Get().GetRepositoryHandler(repserver);

                repHandler.RepRollbackTransaction(transaction);
            }
            catch (Exception e)
            {
                mLog.ErrorFormat(
                    "An error occurred trying to rollback transaction {0} at server {1}. " +
                    "Skipping server. {2}", transaction.ToString(), repserver, e.Message);
            }
            finally
            {
                CmCallContext.Current.CleanCurrentTransaction();
                CmCallContext.Current.Set(callContext);
            }
        }

        void CleanTransaction()
        {
            CmCallContext.Current.CleanTransactionData();
        }

        void CommitRepServer(string repserver)
        {
            if (repserver == null || repserver == "")
            {
                return;
            }

            if (CmCallContext.Current.Get() == null)
            {
                return;
            }

            CmCallContext callContext = CmCallContext.Current.Get();
            Guid transaction = CmCallContext.Current.GetCurrentTransaction();

            // The implicit transaction value means no explicit transaction was created, so no
            // commit is sent. This return comes before the try, so the current transaction is not
            // cleared here.
            if (transaction == Constants.IMPLICIT_TRANSACTION)
            {
                mLog.ErrorFormat("There is no explicit transaction to rollback at server {0}.", repserver);
                return;
            }

            try
            {
                IRepositoryHandler repHandler = CmConnection.Get().GetRepositoryHandler(repserver);

                repHandler.RepCommitTransaction(transaction);
            }
            catch (Exception e)
            {
                mLog.ErrorFormat(
                    "An error occurred trying to commit transaction {0} at server {1}. " +
                    "Skipping server. {2}", transaction.ToString(), repserver, e.Message);

                // The original exception is wrapped with the COMMIT_FAILED_AND_ROLLBACK key; the
                // finally block still restores the context before it propagates.
                throw new CmException(e, "COMMIT_FAILED_AND_ROLLBACK", e.Message);
            }
            finally
            {
                CmCallContext.Current.CleanCurrentTransaction();
                CmCallContext.Current.Set(callContext);
            }
        }

        void DoCommitWorkspaceTransaction(WorkspaceInfo wkInfo)
        {
            if (wkInfo == null)
                return;

            try
            {
                // The branch resolver cache is disabled before the tree is saved.
                WorkingBranchResolverProvider.GetWorkingBranchResolver(wkInfo).DisableResolverdBranchCache();
                Tree.WorkspaceTreeCache.GetWorkspaceTree(wkInfo).Save();                
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "An error occurred trying to save tree for workspace {0}. {1}",
                    wkInfo.ClientPath, ex.Message);
                mLog.DebugFormat(
                    "Stack trace:{0}{1}",
                    Environment.NewLine, ex.StackTrace);
                // The exception is rethrown with its stack intact, and the caller's finally block
                // releases the lock.
                throw;
            }
        }

        void DoRollbackWorkspaceTransaction(WorkspaceInfo wkInfo)
        {
            if (wkInfo == null)
                return;
            
            WorkingBranchResolverProvider.GetWorkingBranchResolver(wkInfo).DisableResolverdBranchCache();
            // Neither call receives wkInfo, so these clears are not limited to this workspace's
            // caches.
            Tree.WorkspaceTreeCache.CleanTrees();
            Tree.TreeRevisionInfoCacheFactory.ClearAll();
        }

        private static TransactionManager mInstance;

        static readonly ILog mLog = LogManager.GetLogger("Transactions");
    }
}
