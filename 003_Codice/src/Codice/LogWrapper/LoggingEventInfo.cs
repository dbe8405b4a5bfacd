/*
 * Pairs a log4net event with a snapshot of context properties. Build is the only way to create
 * one, and it first reads the event's thread name.
 */
using log4net.Core;

namespace Codice.LogWrapper
{
    public class LoggingEventInfo
    {
        public readonly LoggingEvent LoggingEvent;
        public readonly ContextPropertyInfo[] ContextProperties;

        public static LoggingEventInfo Build(
            LoggingEvent loggingEvent,
            ContextPropertyInfo[] contextProperties)
        {
            SaveOriginalThreadName(loggingEvent);

            return new LoggingEventInfo(loggingEvent, contextProperties);
        }

        private LoggingEventInfo(
            LoggingEvent loggingEvent,
            ContextPropertyInfo[] contextProperties)
        {
            LoggingEvent = loggingEvent;
            ContextProperties = contextProperties;
        }

        private static void SaveOriginalThreadName(
            LoggingEvent loggingEvent)
        {
            if (loggingEvent == null)
                return;

            // log4net fills ThreadName from the current thread on first read, so reading it here
            // fixes the name before the event is used elsewhere.
            string threadName = loggingEvent.ThreadName;
        }
    }
}
