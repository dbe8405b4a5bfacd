/*
 * Contract for workspace transactions, server transactions and workspace locking. Workspace
 * transactions come in two tiers, plain and main, each with create, commit and rollback. The
 * create and lock calls take a LockingOperationType. Server transactions work differently:
 * creation returns a Guid, while commit and rollback are keyed by a repserver string. Three Exists
 * queries report global, main or any workspace transactions.
 */
using System;

using Codice.CM.Common;

namespace Codice.Client.Commands
{
    public interface ITransactionManager
    {
        void RollbackWorkspaceTransaction(WorkspaceInfo wkInfo);

        void CommitWorkspaceTransaction(WorkspaceInfo wkInfo);

        void LockWorkspace(
            WorkspaceInfo wkInfo,
            LockingOperationType lockOperation);

        void RollbackMainWorkspaceTransaction(WorkspaceInfo wkInfo);

        void CommitMainWorkspaceTransaction(WorkspaceInfo wkInfo);

        void CreateMainWorkspaceTransaction(
            WorkspaceInfo wkInfo,
            LockingOperationType lockOperation);

        void CreateWorkspaceTransaction(
            WorkspaceInfo wkInfo,
            LockingOperationType lockOperation);

        Guid CreateServerTransaction();

        void RollbackServerTransaction(string repserver);

        void CommitServerTransaction(string repserver);

        void UnlockWorkspace(WorkspaceInfo wkInfo);

        bool ExistsGlobalWorkspaceTransaction(WorkspaceInfo wkInfo);

        bool ExistsMainWorkspaceTransaction(WorkspaceInfo wkInfo);

        bool ExistsAnyWorkspaceTransaction(WorkspaceInfo wkInfo);
    }
}
