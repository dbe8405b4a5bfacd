/*
 * Runs a background thread that repeatedly sends ping tracking events, one per cloud organization
 * found in the workspaces that Cloud Drive and PlasticFS report. The loop falls back to the
 * default server's organization when none can be pinged. Start creates the instance and its
 * thread. The lifecycle callbacks swap in or clear the two shared dictionaries, and a non-empty
 * dictionary triggers an extra ping on the thread pool. After a failed ping the loop waits 30
 * seconds, and after a successful one it waits an hour. Stop wakes the loop through the shared
 * lock so it can exit. Organizations from both sources are merged by name, ignoring case, and each
 * one records which service reported it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

using Codice.Client.Common;
using Codice.Client.Common.EventTracking;
using Codice.Client.Common.Threading;
using Codice.CM.Common;
using Codice.LogWrapper;

using VcsTray.CloudDrive.Monitoring;

namespace VcsTray
{
    internal class PingEventLoop : PingEventLoop.IServiceLifecycleListener
    {
        internal static PingEventLoop Start()
        {
            PingEventLoop result = new PingEventLoop();
            mLog.Debug("Start");

            // The thread is a background thread, so it does not keep the process alive at exit. It
            // only ends on its own once Stop sets mIsFinished.
            Thread loopThread = new Thread(result.PingLoop);
            loopThread.IsBackground = true;
            loopThread.Name = "Unity VCS Tray Ping Event Loop thread";
            loopThread.Start();

            return result;
        }

        internal void Stop()
        {
            lock (mLock)
            {
                mLog.Debug("Stop");
                // Clearing both references under the lock makes any later organization lookup see
                // null, which yields empty lists.
                mIndexedCloudDriveServerInfos = null;
                mIndexedPlasticFsWorkspaceInfos = null;
                mIsFinished = true;

                // Pulse wakes the loop if it is blocked in Monitor.Wait, so it rechecks IsFinished
                // now rather than after up to an hour.
                Monitor.Pulse(mLock);
            }
        }

        /// <summary>
        /// Only the reference is stored, so entries the caller adds to or removes from this
        /// dictionary later show up in the following pings.
        /// </summary>
        void IServiceLifecycleListener.OnCloudDriveStarted(ConcurrentDictionary<string, WorkspacesServerInfo> indexedServerInfos)
        {
            mIndexedCloudDriveServerInfos = indexedServerInfos;

            // An empty map triggers no immediate ping, but the periodic loop still reads the field
            // on its next pass.
            if (mIndexedCloudDriveServerInfos.Count == 0)
                return;

            // Both fields are passed as they are now, so a single ping reflects both services.
            // Running it on the pool keeps the callback from blocking its caller.
            TriggerPingForUpdatedInfo(
                mIndexedCloudDriveServerInfos,
                mIndexedPlasticFsWorkspaceInfos,
                IsFinished);
        }

        /// <summary>
        /// With the field null, GetCloudDriveOrganizations returns an empty list, so later pings
        /// mark no organization as Cloud Drive running.
        /// </summary>
        void IServiceLifecycleListener.OnCloudDriveStopped()
        {
            mIndexedCloudDriveServerInfos = null;
        }

        void IServiceLifecycleListener.OnPlasticFsStarted(ConcurrentDictionary<Guid, WorkspaceInfo> indexedWorkspaceInfos)
        {
            mIndexedPlasticFsWorkspaceInfos = indexedWorkspaceInfos;

            if (mIndexedPlasticFsWorkspaceInfos.Count == 0)
                return;

            TriggerPingForUpdatedInfo(
                mIndexedCloudDriveServerInfos,
                mIndexedPlasticFsWorkspaceInfos,
                IsFinished);
        }

        void IServiceLifecycleListener.OnPlasticFsStopped()
        {
            mIndexedPlasticFsWorkspaceInfos = null;
        }

        /// <summary>
        /// Each pass is wrapped in try/catch, so an exception is logged and the loop carries on. It
        /// only returns when IsFinished reports true.
        /// </summary>
        void PingLoop()
        {
            while (true)
            {
                try
                {
                    if (IsFinished())
                        return;

                    bool isPingSuccessful = TrySendPing(
                        mIndexedCloudDriveServerInfos,
                        mIndexedPlasticFsWorkspaceInfos,
                        IsFinished);

                    // For example, a queued ping leads to a wait of 3600000 ms (one hour), while a
                    // failed ping retries after 30000 ms (30 seconds).
                    int interval = isPingSuccessful ? EVENT_PERIOD_MS : EVENT_INIT_PERIOD_MS;

                    SleepUntilNextWorkload(interval);
                }
                catch (Exception e)
                {
                    mLog.ErrorFormat("Error running the tasks loop : {0}", e.Message);
                    mLog.DebugFormat("Stacktrace: {0}", e.StackTrace);
                }
            }
        }

        void SleepUntilNextWorkload(int interval)
        {
            lock (mLock)
            {
                // Monitor.Wait releases mLock while waiting and returns on a Pulse from Stop or
                // when the interval elapses.
                Monitor.Wait(mLock, interval);
            }
        }

        bool IsFinished()
        {
            lock (mLock)
            {
                return mIsFinished;
            }
        }

        /// <summary>
        /// The fields are volatile because the lifecycle callbacks write them on other threads
        /// while the loop thread and pool work items read them.
        /// </summary>
        volatile ConcurrentDictionary<string, WorkspacesServerInfo> 
            mIndexedCloudDriveServerInfos = null;
        volatile ConcurrentDictionary<Guid, WorkspaceInfo> 
            mIndexedPlasticFsWorkspaceInfos = null;

        /// <summary>
        /// Unlike TrySendPing, this path does not fall back to the default organization. It returns
        /// without waiting for the pool work.
        /// </summary>
        static void TriggerPingForUpdatedInfo(
            ConcurrentDictionary<string, WorkspacesServerInfo> indexedCloudDriveServerInfos,
            ConcurrentDictionary<Guid, WorkspaceInfo> indexedPlasticFsWorkspaceInfos,
            Func<bool> isFinished)
        {
            PlasticThreadPool.Run(
                (object state) => TrySendPingForOrganizations(
                    indexedCloudDriveServerInfos,
                    indexedPlasticFsWorkspaceInfos, 
                    isFinished));
        }

        /// <summary>
        /// Returns true if at least one organization ping was handed to TrackEvent.Async. Otherwise
        /// the default-organization ping decides the result.
        /// </summary>
        static bool TrySendPing(
            ConcurrentDictionary<string, WorkspacesServerInfo> indexedCloudDriveServerInfos,
            ConcurrentDictionary<Guid, WorkspaceInfo> indexedPlasticFsWorkspaceInfos,
            Func<bool> isFinished)
        {
            bool result = TrySendPingForOrganizations(
                indexedCloudDriveServerInfos,
                indexedPlasticFsWorkspaceInfos,
                isFinished);

            if (result)
                return true;

            return TrySendPingUsingDefaultOrganization();
        }

        /// <summary>
        /// Collects organizations from both services, merges them by name and queues one ping per
        /// merged organization. It returns false when nothing is found, when Stop interrupts the
        /// loop or when any step throws.
        /// </summary>
        static bool TrySendPingForOrganizations(
            ConcurrentDictionary<string, WorkspacesServerInfo> indexedCloudDriveServerInfos,
            ConcurrentDictionary<Guid, WorkspaceInfo> indexedPlasticFsWorkspaceInfos,
            Func<bool> isFinished)
        {
            try
            {
                List<CodiceApp.EventTracking.EventCloudOrganizationInfo> 
                    cloudDriveOrganizationInfos = GetCloudDriveOrganizations(
                        isFinished,
                        indexedCloudDriveServerInfos);

                List<CodiceApp.EventTracking.EventCloudOrganizationInfo>
                    plasticFsOrganizationInfos = GetPlasticFsOrganizations(
                        isFinished,
                        indexedPlasticFsWorkspaceInfos);

                Dictionary<string, OrganizationPingInfo> organizationPingInfos = 
                    BuildOrganizationPingInfos(
                        cloudDriveOrganizationInfos,
                        plasticFsOrganizationInfos);

                if (organizationPingInfos.Count == 0)
                    return false;

                bool result = false;
                foreach (OrganizationPingInfo organizationPingInfo in organizationPingInfos.Values)
                {
                    // Checking between organizations lets Stop cut a long batch short. It then
                    // returns false even if some pings were already queued.
                    if (isFinished())
                        return false;

                    // extraInfo and organizationPingInfo are fresh on each iteration, so each
                    // queued lambda captures its own organization's values.
                    string extraInfo = PlasticGui.GetPingEventExtraInfo.GetCloudDriveAndPlasticFsRunning(
                        organizationPingInfo.IsCloudDriveRunning, 
                        organizationPingInfo.IsPlasticFsRunning);

                    CodiceApp.EventTracking.Plastic.TrackEvent.Async(
                        CodiceApp.EventTracking.Plastic.EventType.Ping,
                        () => { return organizationPingInfo.OrganizationInfo; },
                        () => {
                            return Codice.Client.Common.EventTracking.PingEventLoop.GetPingEvent(
                                () => { return extraInfo; });
                        });

                    result = true;
                }

                return result;
            }
            catch (Exception e)
            {
                mLog.ErrorFormat(
                    "Error sending ping for organizations: {0}{1}{2}",
                    e.Message, Environment.NewLine, e.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// An entry is only produced for servers that have at least one workspace and parse as
        /// cloud servers. Duplicate organizations across servers are merged later in
        /// BuildOrganizationPingInfos.
        /// </summary>
        static List<CodiceApp.EventTracking.EventCloudOrganizationInfo> GetCloudDriveOrganizations(
            Func<bool> isFinished,
            ConcurrentDictionary<string, WorkspacesServerInfo> indexedServerInfos)
        {
            List<CodiceApp.EventTracking.EventCloudOrganizationInfo> organizationInfos = new List<CodiceApp.EventTracking.EventCloudOrganizationInfo>();

            if (indexedServerInfos == null || indexedServerInfos.IsEmpty)
                return organizationInfos;

            PlasticPipe.BuildPlasticServer plasticServerBuilder =
                CmConnection.Get().GetBuildPlasticServer();

            foreach (WorkspacesServerInfo serverInfo in indexedServerInfos.Values)
            {
                if (isFinished())
                    return organizationInfos;

                if (serverInfo.WorkspacesByRepId.IsEmpty)
                    continue;

                PlasticPipe.PlasticServer plasticServer =
                    plasticServerBuilder.FromString(serverInfo.Server);

                if (!plasticServer.IsCloud)
                    continue;

                CodiceApp.EventTracking.EventCloudOrganizationInfo organizationInfo =
                    GetCloudOrganization.FromOrganizationInfo(
                        plasticServer.Organization,
                        serverInfo.Server, 
                        true);

                organizationInfos.Add(organizationInfo);
            }
            return organizationInfos;
        }

        /// <summary>
        /// One entry is produced for each non-null workspace, with its organization resolved from
        /// the workspace's repository spec. Null or nameless results are dropped later by
        /// TryGetOrganizationName.
        /// </summary>
        static List<CodiceApp.EventTracking.EventCloudOrganizationInfo> GetPlasticFsOrganizations(
            Func<bool> isFinished,
            ConcurrentDictionary<Guid, WorkspaceInfo> indexedWorkspaceInfos)
        {
            List<CodiceApp.EventTracking.EventCloudOrganizationInfo> organizationInfos = new List<CodiceApp.EventTracking.EventCloudOrganizationInfo>();

            if (indexedWorkspaceInfos == null || indexedWorkspaceInfos.Count == 0)
                return organizationInfos;

            foreach (WorkspaceInfo workspaceInfo in indexedWorkspaceInfos.Values)
            {
                if (isFinished())
                    return organizationInfos;

                if (workspaceInfo == null)
                    continue;

                RepositorySpec repSpec = CmConnection.Get()
                    .GetSelectorHandler()
                    .GetRepositorySpec(workspaceInfo);
                organizationInfos.Add(
                    GetCloudOrganization.FromRepSpec(repSpec));
            }
            return organizationInfos;
        }

        /// <summary>
        /// Names are compared ignoring case, and the Cloud Drive list is added first. For example,
        /// Cloud Drive reporting "orgA" and PlasticFS reporting "ORGA" and "orgB" gives two
        /// entries: "orgA" with both flags true, keeping the Cloud Drive info object, and "orgB"
        /// with only IsPlasticFsRunning set.
        /// </summary>
        internal static Dictionary<string, OrganizationPingInfo> BuildOrganizationPingInfos(
            List<CodiceApp.EventTracking.EventCloudOrganizationInfo> cloudDriveOrganizationInfos,
            List<CodiceApp.EventTracking.EventCloudOrganizationInfo> plasticFsOrganizationInfos)
        {
            Dictionary<string, OrganizationPingInfo> result =
                new Dictionary<string, OrganizationPingInfo>(
                    StringComparer.OrdinalIgnoreCase);

            AddOrganizationPingInfos(
                result,
                cloudDriveOrganizationInfos, 
                true, 
                false);

            AddOrganizationPingInfos(
                result,
                plasticFsOrganizationInfos, 
                false, 
                true);

            return result;
        }

        /// <summary>
        /// A null info or an empty name returns false and leaves organization as an empty string,
        /// so AddOrganizationPingInfos skips that entry.
        /// </summary>
        static bool TryGetOrganizationName(
            CodiceApp.EventTracking.EventCloudOrganizationInfo organizationInfo,
            out string organization)
        {
            organization = string.Empty;

            if (organizationInfo == null)
                return false;

            if (string.IsNullOrEmpty(organizationInfo.Name))
                return false;

            organization = organizationInfo.Name;
            return true;
        }

        /// <summary>
        /// The first info object seen for a name is kept. Later matches only turn flags on and
        /// never off, so calling this once per service builds the union of services for each
        /// organization.
        /// </summary>
        static void AddOrganizationPingInfos(
            Dictionary<string, OrganizationPingInfo> result,
            List<CodiceApp.EventTracking.EventCloudOrganizationInfo> organizationInfos,
            bool isCloudDriveRunning,
            bool isPlasticFsRunning)
        {
            if (organizationInfos == null)
                return;

            foreach (CodiceApp.EventTracking.EventCloudOrganizationInfo organizationInfo
                in organizationInfos)
            {
                string organization;
                if (!TryGetOrganizationName(organizationInfo, out organization))
                    continue;

                OrganizationPingInfo organizationPingInfo;
                if (!result.TryGetValue(organization, out organizationPingInfo))
                {
                    // The entry starts with both flags false, and the checks below set only the
                    // flag for the service being added.
                    organizationPingInfo = new OrganizationPingInfo(
                        organizationInfo, 
                        false, 
                        false);

                    result.Add(organization, organizationPingInfo);
                }

                if (isCloudDriveRunning)
                    organizationPingInfo.IsCloudDriveRunning = true;

                if (isPlasticFsRunning)
                    organizationPingInfo.IsPlasticFsRunning = true;
            }
        }

        /// <summary>
        /// This fallback ignores the isFinished callback and sends an empty extra-info string. It
        /// returns false when no default-server organization can be resolved or when anything
        /// throws.
        /// </summary>
        static bool TrySendPingUsingDefaultOrganization()
        {
            try
            {
                CodiceApp.EventTracking.EventCloudOrganizationInfo cloudOrganizationInfo =
                    GetCloudOrganization.FromDefaultServer();

                if (cloudOrganizationInfo == null)
                    return false;

                CodiceApp.EventTracking.Plastic.TrackEvent.Async(
                    CodiceApp.EventTracking.Plastic.EventType.Ping, 
                    () => { return cloudOrganizationInfo; },
                    () => {
                        return Codice.Client.Common.EventTracking.PingEventLoop.GetPingEvent(
                            () => { return string.Empty; });
                    });

                return true;
            }
            catch (Exception e)
            {
                mLog.ErrorFormat(
                    "Error sending ping for cloud organization info: {0}{1}{2}",
                    e.Message, Environment.NewLine, e.StackTrace);
                return false;
            }
        }

        bool mIsFinished = false;
        readonly object mLock = new object();
        static readonly ILog mLog = LogManager.GetLogger("PingEventLoop");

        /// <summary>
        /// Interval in milliseconds after a successful ping: one hour.
        /// </summary>
        const int EVENT_PERIOD_MS = 3600000;
        /// <summary>
        /// Interval in milliseconds after a failed ping: 30 seconds.
        /// </summary>
        const int EVENT_INIT_PERIOD_MS = 30000;

        /// <summary>
        /// A mutable per-organization record whose flags are set while the two service lists are
        /// merged.
        /// </summary>
        internal class OrganizationPingInfo
        {
            internal CodiceApp.EventTracking.EventCloudOrganizationInfo OrganizationInfo;
            internal bool IsCloudDriveRunning;
            internal bool IsPlasticFsRunning;

            internal OrganizationPingInfo(
                CodiceApp.EventTracking.EventCloudOrganizationInfo organizationInfo,
                bool isCloudDriveRunning,
                bool isPlasticFsRunning)
            {
                OrganizationInfo = organizationInfo;
                IsCloudDriveRunning = isCloudDriveRunning;
                IsPlasticFsRunning = isPlasticFsRunning;
            }
        }

        /// <summary>
        /// Callbacks through which the services hand over their indexed workspace data when they
        /// start, and signal when they stop.
        /// </summary>
        internal interface IServiceLifecycleListener
        {
            void OnCloudDriveStarted(ConcurrentDictionary<string, WorkspacesServerInfo> indexedServerInfos);
            void OnCloudDriveStopped();

            void OnPlasticFsStarted(ConcurrentDictionary<Guid, WorkspaceInfo> indexedWorkspaceInfos);
            void OnPlasticFsStopped();
        }
    }
}
