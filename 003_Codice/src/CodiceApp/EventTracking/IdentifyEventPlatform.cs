/*
 * Maps the running operating system to an EventPlatform. It checks Windows, then Mac, and reports
 * every other platform as Linux.
 */
using Codice.Utils;

namespace CodiceApp.EventTracking
{
    public static class IdentifyEventPlatform
    {
        public static EventPlatform Get()
        {
            if (PlatformIdentifier.IsWindows())
                return EventPlatform.Windows;
            else if (PlatformIdentifier.IsMac())
                return EventPlatform.Mac;
            else
                return EventPlatform.Linux;
        }
    }
}
