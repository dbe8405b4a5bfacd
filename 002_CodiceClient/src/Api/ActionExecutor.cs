/*
 * Runs a caller's action on a background task for one workspace and keeps, per workspace id, the
 * operation watcher and the last exception of that run, so callers can poll them through
 * GetOperationWatcher and GetException. LaunchNotifierAction refuses locked workspaces, records
 * the watcher, hands its command notifier to the base commands, clears the old exception and
 * starts the task. A continuation stores the failure if the task faults. A per-workspace lock
 * object serializes these steps for one workspace, and a single global lock guards the three
 * dictionaries; whenever both are held, the workspace lock is taken first.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Codice.CM.Common;
using Codice.Client.Commands;
using Codice.Client.Api.Operations;

namespace Codice.Client.Api
{
    public class ActionExecutor : IActionExecutor
    {
        protected ActionExecutor()
        {
            mWatchers =
                new Dictionary<Guid, IOperationWatcher>();
            mCmdExceptions = new Dictionary<Guid, Exception>();
            mPerWorkspaceLocks =
                new Dictionary<Guid, object>();
        }

        internal ActionExecutor(IBaseCommands baseCommands)
            : this()
        {
            mBaseCommands = baseCommands;
        }

        public void LaunchNotifierAction(
            WorkspaceInfo wkInfo, IOperationWatcher notifier, Action action)
        {
            object wkLock = GetWorkspaceLock(wkInfo.Id);

            // Holding the workspace lock makes the lock check, watcher swap and task start one
            // step, so two launches on the same workspace cannot interleave.
            lock (wkLock)
            {
                // Throws before any state changes, so a refused launch keeps the previous watcher
                // and exception.
                CheckIsUnlockedWorkspace(wkInfo);

                SetWatcher(wkInfo.Id, notifier);
                // Clearing the exception here makes GetException report only a failure of the run
                // being started.
                SetException(wkInfo.Id, null);

                Task launchedTask = Task.Factory.StartNew(
                    action);

                // The continuation runs only when the action throws; a successful run leaves the
                // stored exception null.
                launchedTask.ContinueWith(
                    t => ProcessException(launchedTask, wkInfo.Id),
                    TaskContinuationOptions.OnlyOnFaulted);                
            }
        }

        public IOperationWatcher GetOperationWatcher(Guid wkId)
        {
            object wkLock = GetWorkspaceLock(wkId);

            lock (wkLock)
            lock (mGlobalLock)
            {
                IOperationWatcher cmdNotifier;
                if (!mWatchers.TryGetValue(wkId, out cmdNotifier))
                    return null;

                return cmdNotifier;
            }
        }

        public Exception GetException(Guid wkId)
        {
            object wkLock = GetWorkspaceLock(wkId);

            lock (wkLock)
            lock (mGlobalLock)
            {
                Exception cmdException;
                if (!mCmdExceptions.TryGetValue(wkId, out cmdException))
                    return null;

                return cmdException;
            }
        }

        private object GetWorkspaceLock(Guid wkId)
        {
            // Lock objects are created on first request for an id and reused for every later call
            // with that id.
            lock(mGlobalLock)
            {
                object wkLock;
                if (!mPerWorkspaceLocks.TryGetValue(wkId, out wkLock))
                {
                    wkLock = new object();
                    mPerWorkspaceLocks.Add(wkId, wkLock);
                }
                return wkLock;
            }            
        }

        private void CheckIsUnlockedWorkspace(WorkspaceInfo wkInfo)
        {
            if (!mBaseCommands.IsWorkspaceLocked(wkInfo))
                return;

            throw new WorkspaceLockedException(wkInfo.Name);
        }

        private void SetWatcher(
            Guid wkId, IOperationWatcher watcher)
        {
            lock (mGlobalLock)
            {
                mWatchers[wkId] = watcher;
            }

            mBaseCommands.SetNotifier(watcher.GetCmdNotifier());
        }

        private void ProcessException(Task executedTask, Guid wkId)
        {
            AggregateException canceledException = executedTask.Exception;
            if (canceledException == null)
                return;

            // Each flattened inner exception is stored in turn, so the last one wins; returning
            // true marks all of them handled, so nothing is rethrown.
            executedTask.Exception.Flatten().Handle((ex) =>
            {
                object wkLock = GetWorkspaceLock(wkId);
                lock (wkLock)
                {
                    SetException(wkId, ex);
                    return true;
                }
            });
        }

        private void SetException(Guid wkId, Exception exception)
        {
            lock (mGlobalLock)
            {
                mCmdExceptions[wkId] = exception;
            }
        }

        Dictionary<Guid, IOperationWatcher> mWatchers;
        Dictionary<Guid, Exception> mCmdExceptions;
        Dictionary<Guid, object> mPerWorkspaceLocks;

        IBaseCommands mBaseCommands;
        object mGlobalLock = new object();
    }
}
