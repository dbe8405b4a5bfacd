/*
 * Shape of the JSON reply to an event upload. ErrorCodeValue holds the raw number, and Error casts
 * it to ErrorCode. JsonIgnore keeps that computed view out of the JSON. An unknown number becomes
 * an unnamed enum value.
 */
using Newtonsoft.Json;

namespace CodiceApp.EventTracking
{
    public class RegisterEventsResponse
    {
        public enum ErrorCode
        {
            Ok = 0,
            ClientError = 1,
            InvalidSessionToken = 2,
            ApiError = 3,
        }

        [JsonIgnoreAttribute]
        public ErrorCode Error { get { return (ErrorCode)ErrorCodeValue; } }
        public int ErrorCodeValue { get; set; }

        public string Message { get; set; }

        public int RegisteredEvents { get; set; }
        public int DiscardedEvents { get; set; }

        public int RegisteredAchievements { get; set; }
        public int DiscardedAchievements { get; set; }

        public int FailedEvents { get; set; }
    }
}
