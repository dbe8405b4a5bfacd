/*
 * Creates EventModel records. Each record gets a new GUID, the current UTC time, the executing
 * assembly's version and the process-wide application code. Version 2 is set so that the
 * application code is serialized. FromEventData then sets the caller's type, name and extra info.
 */
using Codice.Client.Common.EventTracking;

namespace CodiceApp.EventTracking
{
    public static class BuildEventModel
    {
        /// <summary>
        /// Holds -1 until set. It is read each time an event is built, so a later change affects
        /// only events built afterwards.
        /// </summary>
        public static short CurrentApplication
        {
            get { return mCurrentApplication; }
            set { mCurrentApplication = value; }
        }

        public static string CurrentApplicationString
        {
            // A code with no matching ApplicationIdentifier member prints as its number.
            get { return ((ApplicationIdentifier)mCurrentApplication).ToString(); }
        }

        public static EventModel FromEventData(short eventName, short eventType, string extraInfo)
        {
            EventModel result = BuildDefaultEvent();
            result.Type = eventType;
            result.Name = eventName;
            result.ExtraInfo = extraInfo;
            return result;
        }

        static EventModel BuildDefaultEvent()
        {
            EventModel result = new EventModel();
            result.Version = 2;
            result.Guid = System.Guid.NewGuid();
            result.Type = -1;
            result.Name = -1;
            result.Application = CurrentApplication;
            result.ExtraInfo = null;
            result.IsAchievement = false;
            result.Timestamp = System.DateTime.UtcNow;
            result.BuildNumber = ApplicationVersion.GetExecutingAssemblyVersionString();
            return result;
        }

        private static short mCurrentApplication = -1;
    }
}
