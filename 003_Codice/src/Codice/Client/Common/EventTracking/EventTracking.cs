/*
 * Sets up event tracking. Outside the cloud edition it disables event storage and returns null, so
 * callers must handle a null scheduler. Otherwise it records the application and platform for
 * built events, stores events under the application path, and launches an EventSenderScheduler.
 */
using Codice.LogWrapper;

using CodiceApp.EventTracking;
using CodiceApp.EventTracking.Plastic;

namespace Codice.Client.Common.EventTracking
{
    public static class EventTracking
    {
        public static EventSenderScheduler Configure(
            EventSender.IRestApi restApi,
            ApplicationIdentifier application,
            EventPlatform platform)
        {
            if(!EditionToken.IsCloudEdition())
            {
                StoreEvent.Disable();
                mLog.Debug("Event tracking disabled.");
                return null;
            }

            mLog.Debug("Event tracking enabled.");
            BuildEventModel.CurrentApplication = (short)application;
            BuildEvent.CurrentPlatform = platform;

            string path = Codice.Utils.ApplicationLocation.GetAppPath();
            StoreEvent.SetEventStoragePath(path);

            bool isLocalSetup = ConfigurationChecker.NeedConfiguration();

            EventSenderScheduler result = new EventSenderScheduler(
                restApi,
                path,
                SchedulerInterval.Get(!isLocalSetup));

            result.Launch();
            return result;
        }

        static readonly ILog mLog = LogManager.GetLogger("EventTracking");
    }
}
