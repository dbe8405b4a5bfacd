/*
 * Records an event on a pool thread. Async checks that tracking is enabled and that both callbacks
 * exist. DoTrackEvent then calls them off the caller's thread and prefixes the extra info with
 * server, organization and user. It stores the event synchronously, because it is already on the
 * pool thread.
 */
using System;
using System.Threading;

using Codice.Client.Common.Threading;
using Codice.LogWrapper;

namespace CodiceApp.EventTracking.Plastic
{
    public static class TrackEvent
    {
        /// <summary>
        /// Local delegate type with no arguments, used for the two lazy callbacks.
        /// </summary>
        public delegate T Func<T>();

        public static void Async(
            EventType eventType,
            Func<EventCloudOrganizationInfo> GetCloudOrganization,
            Func<EventWithExtraInfo> GetEvent)
        {
            if (StoreEvent.IsDisabled)
                return;

            if (GetCloudOrganization == null || GetEvent == null)
                return;

            // WaitCallback takes a single object, so the event type and both callbacks travel
            // together in one EventState.
            PlasticThreadPool.Run(new WaitCallback(DoTrackEvent), new EventState(
                eventType,
                GetCloudOrganization,
                GetEvent));
        }

        static void DoTrackEvent(object state)
        {
            try
            {
                EventState eventState = (EventState)state;

                EventCloudOrganizationInfo eventCloudOrganization =
                    eventState.GetCloudOrganization();

                // Events are dropped when no organization is known or the organization has no
                // name. In that case the event callback is never called.
                if (eventCloudOrganization == null ||
                    string.IsNullOrEmpty(eventCloudOrganization.Name))
                    return;

                EventWithExtraInfo eventWithExtraInfo = eventState.GetEvent();

                // Example: server local, organization org1, user u1 and extra info x give
                // server=local:organization=org1:user=u1:x.
                string completeExtraInfo = string.Format("server={0}:organization={1}:user={2}:{3}",
                    eventCloudOrganization.ServerType,
                    eventCloudOrganization.Name,
                    eventCloudOrganization.User,
                    eventWithExtraInfo.ExtraInfo);

                StoreEvent.Sync(BuildEvent.FromEventData(
                    eventWithExtraInfo.EventName,
                    eventState.EventType,
                    completeExtraInfo));
            }
            catch (Exception ex)
            {
                // Every failure is only logged, including a null result from the event callback.
                mLog.ErrorFormat("Event tracking failed: {0}", ex.Message);
                mLog.DebugFormat(
                    "Stack trace:{0}{1}", Environment.NewLine, ex.StackTrace);
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("TrackEvent");

        class EventState
        {
            internal readonly Func<EventCloudOrganizationInfo> GetCloudOrganization;
            internal readonly Func<EventWithExtraInfo> GetEvent;
            internal readonly EventType EventType;

            internal EventState(
                EventType eventType,
                Func<EventCloudOrganizationInfo> cloudOrganization,
                Func<EventWithExtraInfo> eventWithExtraInfo)
            {
                EventType = eventType;
                GetCloudOrganization = cloudOrganization;
                GetEvent = eventWithExtraInfo;
            }
        }
    }
}
