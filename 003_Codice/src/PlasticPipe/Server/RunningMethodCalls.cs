/*
 * Tracks the server method calls currently in progress in two maps guarded by one lock: every
 * started call by its RequestId, and the call each thread has registered, by managed thread id.
 * Start and End bracket a call's lifetime. Register and Unregister bracket its execution on a
 * thread, and they set or clear the RequestId property of the log thread context. The Get methods
 * copy matching calls into new lists while holding the lock, so callers can iterate the result
 * freely.
 */
using System.Collections.Generic;
using System.Threading;

using Codice.LogWrapper;

namespace PlasticPipe.Server
{
    internal class RunningMethodCalls
    {
        /// <summary>
        /// The call's start time is taken here as UtcNow; an existing entry with the same RequestId
        /// would be replaced.
        /// </summary>
        internal PlasticMethodCall Start(
            string protocol,
            PlasticPipe.PlasticProtocol.Messages.PlasticMethods methodName,
            string clientAddress,
            System.Net.IPAddress clientIp,
            short clientBuildNumber,
            bool bIsMethodRetry,
            bool bLocalOnlyServer,
            bool bIsWebUICall)
        {
            PlasticMethodCall result = new PlasticMethodCall(
                protocol,
                methodName,
                clientAddress,
                clientIp,
                clientBuildNumber,
                bIsMethodRetry,
                bLocalOnlyServer,
                bIsWebUICall,
                System.DateTime.UtcNow);

            lock (mSyncLock)
            {
                mRunningMethodByRequestId[result.RequestId] = result;
            }

            return result;
        }

        /// <summary>
        /// Returns false when the call was never started or has already ended; a second End changes
        /// nothing.
        /// </summary>
        internal bool End(PlasticMethodCall methodCall)
        {
            lock (mSyncLock)
            {
                return mRunningMethodByRequestId.Remove(methodCall.RequestId);
            }
        }

        /// <summary>
        /// A null call is ignored, leaving both the map and the log context untouched; registering
        /// again on the same thread replaces the earlier entry.
        /// </summary>
        internal void RegisterMethodCallOnCurrentThread(PlasticMethodCall methodCall)
        {
            if (methodCall == null)
                return;

            int currentThreadId = GetCurrentThreadId();
            LogManager.SetThreadContextProperty(
                "RequestId", methodCall.RequestId.ToString());

            lock (mSyncLock)
            {
                mRegisteredRunningMethodByThreadId[currentThreadId] = methodCall;
            }
        }

        internal bool TryGetMethodCallRegisteredOnCurrentThread(out PlasticMethodCall methodCall)
        {
            int currentThreadId = GetCurrentThreadId();

            lock (mSyncLock)
            {
                return mRegisteredRunningMethodByThreadId.TryGetValue(
                    currentThreadId, out methodCall);
            }
        }

        /// <summary>
        /// Clears the log property even if nothing was registered on this thread.
        /// </summary>
        internal void UnregisterMethodCallFromCurrentThread()
        {
            int currentThreadId = GetCurrentThreadId();
            LogManager.SetThreadContextProperty(
                "RequestId", string.Empty);

            lock (mSyncLock)
            {
                mRegisteredRunningMethodByThreadId.Remove(currentThreadId);
            }
        }

        internal List<PlasticMethodCall> GetRunningMethodCalls()
        {
            lock (mSyncLock)
            {
                return new List<PlasticMethodCall>(
                    mRunningMethodByRequestId.Values);
            }
        }

        /// <summary>
        /// Filters by OrganizationId inside the lock; an unmatched id gives an empty list.
        /// </summary>
        internal List<PlasticMethodCall> GetRunningMethodCallsForOrganization(uint orgId)
        {
            List<PlasticMethodCall> result = new List<PlasticMethodCall>();

            lock (mSyncLock)
            {
                foreach(PlasticMethodCall methodCall in mRunningMethodByRequestId.Values)
                {
                    if (methodCall.OrganizationId != orgId)
                        continue;

                    result.Add(methodCall);
                }
            }

            return result;
        }

        /// <summary>
        /// Both the organization and the repository must match; the repository is compared with
        /// Equals.
        /// </summary>
        internal List<PlasticMethodCall> GetRunningMethodCallsForRepository(
            uint orgId, Codice.CM.Common.RepId repId)
        {
            List<PlasticMethodCall> result = new List<PlasticMethodCall>();

            lock (mSyncLock)
            {
                foreach(PlasticMethodCall methodCall in mRunningMethodByRequestId.Values)
                {
                    if (methodCall.OrganizationId != orgId)
                        continue;

                    if (!methodCall.RepId.Equals(repId))
                        continue;

                    result.Add(methodCall);
                }
            }

            return result;
        }

        static int GetCurrentThreadId()
        {
            return Thread.CurrentThread.ManagedThreadId;
        }

        readonly object mSyncLock = new object();
        readonly Dictionary<long, PlasticMethodCall>
            mRunningMethodByRequestId = new Dictionary<long, PlasticMethodCall>();
        readonly Dictionary<int, PlasticMethodCall>
            mRegisteredRunningMethodByThreadId = new Dictionary<int, PlasticMethodCall>();
    }
}
