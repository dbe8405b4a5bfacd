/*
 * Prefixes each event's extra info with the product, the current platform and, when set, the
 * server type, then builds the model through BuildEventModel. Example: platform Windows, no server
 * type and extra info x give product=cloudedition:platform=Windows:x.
 */
using System;

namespace CodiceApp.EventTracking.Plastic
{
    public static class BuildEvent
    {
        public static volatile EventPlatform CurrentPlatform;
        public static volatile string ServerType;

        public static EventModel FromEventData(
            EventName eventName,
            EventType eventType,
            string extraInfo)
        {
            string extraInfoWithStaticInfo = GetStaticExtraInfo() + ":" + extraInfo;

            return BuildEventModel.FromEventData(
                (short)eventName,
                (short)eventType,
                extraInfoWithStaticInfo);
        }

        static string GetStaticExtraInfo()
        {
            string result = "product=cloudedition:platform=" + CurrentPlatform.ToString();

            if (String.IsNullOrEmpty(ServerType))
                return result;

            return result + ":server=" + ServerType;
        }
    }
}
