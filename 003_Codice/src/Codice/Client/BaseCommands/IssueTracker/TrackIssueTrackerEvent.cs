/*
 * Reports a usage event when an issue tracker is loaded for a repository. The last name reported
 * is kept, so loading the same tracker repeatedly sends only one event until a different name is
 * loaded.
 */
using CodiceApp.EventTracking;
using CodiceApp.EventTracking.Plastic;
using Codice.Client.Common;
using Codice.Client.BaseCommands.IssueTracker;
using Codice.CM.Common;

namespace Codice.Client.BaseCommands.IssueTracker
{

    internal class TrackIssueTrackerEvent
    {
        internal string mLastIssueTrackerNameLoaded;
        internal RepositorySpec mRepSpec;

        internal TrackIssueTrackerEvent(RepositorySpec repSpec)
        {
            mLastIssueTrackerNameLoaded = string.Empty;
            mRepSpec = repSpec;
        }

        internal void IssueTrackerLoaded(string issueTrackerName)
        {
            if (mRepSpec == null) return;

            if (string.IsNullOrEmpty(issueTrackerName)) return;

            // A repeat of the last reported name is ignored, and it is recorded before the event
            // is queued.
            if (issueTrackerName.Equals(mLastIssueTrackerNameLoaded)) return;

            mLastIssueTrackerNameLoaded = issueTrackerName;

            // Both the organization lookup and the event are passed as callbacks, so
            // TrackEvent.Async decides when they are computed; the event carries the extra info
            // "type=" followed by the tracker name.
            TrackEvent.Async(
                EventType.Use,
                () => Codice.Client.Common.EventTracking.GetCloudOrganization.FromRepSpec(mRepSpec),
                () => GetIssueTrackerEvent(issueTrackerName));
        }

        static EventWithExtraInfo GetIssueTrackerEvent(string issueTrackerName)
        {
            string extraInfo = "type=" + issueTrackerName;
            return new EventWithExtraInfo(
                EventName.PlasticConfigureIssueTracker, extraInfo);
        }
    }
}
