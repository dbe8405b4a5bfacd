/*
 * Sends a usage ping event from a background thread. Before a workspace is set it checks every
 * second; after that it tracks one Use event per hour. Start launches the thread. SetWorkspace and
 * Stop change shared state under mLock, and Stop pulses the monitor so a waiting thread wakes at
 * once and exits on the next IsFinished check.
 */
using System;
using System.Threading;

using Codice.LogWrapper;
using Codice.CM.Common;
using Codice.Utils;

namespace Codice.Client.Common.EventTracking
{
    public class PingEventLoop
    {
        const int EVENT_INIT_PERIOD_MS = 1 * 1000; //1 second
        const int EVENT_PERIOD_MS = 60 * 60 * 1000; //every hour

        public PingEventLoop(Func<string> getExtraInfoFunc)
        {
            mGetExtraInfoFunc = getExtraInfoFunc;
        }

        public static CodiceApp.EventTracking.Plastic.EventWithExtraInfo GetPingEvent(
            Func<string> getExtraInfoFunc)
        {
            // The extra info is appended straight after the OS name with no separator. An empty
            // extra-info result gives just "osversion=" followed by the OS name.
            string osversionInfo = string.Format(
                "osversion={0}{1}",
                OSVersionName.GetOSVersionName(),
                getExtraInfoFunc.Invoke());

            return new CodiceApp.EventTracking.Plastic.EventWithExtraInfo(
                CodiceApp.EventTracking.Plastic.EventName.PlasticPing,
                osversionInfo);
        }

        public void Start()
        {
            mLog.Debug("Start");

            Thread thread = new Thread(PingLoop);
            // A background thread does not keep the process alive if Stop is never called.
            thread.IsBackground = true;
            thread.Name = "Plastic SCM Ping Event Loop thread";
            thread.Start();
        }

        public void Stop()
        {
            lock (mLock)
            {
                mLog.Debug("Stop");
                mIsFinished = true;

                // Without the pulse, the loop could keep sleeping for up to an hour before it
                // notices Stop.
                Monitor.Pulse(mLock);
            }
        }

        public void SetWorkspace(WorkspaceInfo wkInfo)
        {
            lock (mLock)
            {
                mWkInfo = wkInfo;
            }
        }

        WorkspaceInfo GetWorkspace()
        {
            lock (mLock)
            {
                return mWkInfo;
            }
        }

        void PingLoop()
        {
            while (true)
            {
                try
                {
                    if (IsFinished())
                        return;

                    WorkspaceInfo wkInfo = GetWorkspace();

                    if (wkInfo == null)
                    {
                        SleepUntilNextWorkload(EVENT_INIT_PERIOD_MS);
                        continue;
                    }

                    // The organization and the event are built lazily inside delegates handed to
                    // TrackEvent.Async. The workspace captured is the one read in this iteration.
                    CodiceApp.EventTracking.Plastic.TrackEvent.Async(
                        CodiceApp.EventTracking.Plastic.EventType.Use,
                        () => GetCloudOrganization.FromRepSpec(
                            CmConnection.Get().GetSelectorHandler().GetRepositorySpec(wkInfo)),
                        () => GetPingEvent(mGetExtraInfoFunc));

                    SleepUntilNextWorkload(EVENT_PERIOD_MS);
                }
                catch (Exception ex)
                {
                    // An error is logged and the loop keeps running, going straight to the next
                    // iteration.
                    mLog.ErrorFormat("Error running the tasks loop : {0}", ex.Message);
                    mLog.DebugFormat("Stacktrace: {0}", ex.StackTrace);
                }
            }
        }

        void SleepUntilNextWorkload(int interval)
        {
            lock (mLock)
            {
                // Monitor.Wait releases mLock while waiting, so SetWorkspace and Stop are not
                // blocked. It returns on timeout or when pulsed.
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

        readonly Func<string> mGetExtraInfoFunc;

        readonly object mLock = new object();
        bool mIsFinished = false;
        WorkspaceInfo mWkInfo = null;

        static ILog mLog = LogManager.GetLogger("PingEventLoop");
    }
}
