/*
 * Reports exceptions as tracking events. ForException and ForString hand TrackEvent.Async an
 * Exception event type, the organization getter, and a delegate that formats a PlasticException
 * event. Its extra info is a list of key=value pairs joined by colons. Colons inside message and
 * stack-trace values become underscores so they cannot be read as separators. Types holds name
 * constants that callers can pass as exceptionName.
 */
using System;

using CodiceApp.EventTracking;
using CodiceApp.EventTracking.Plastic;

namespace Codice.Client.Common.EventTracking
{
    public static class TrackExceptionEvent
    {
        internal static class BuildExceptionEvent
        {
            internal static EventWithExtraInfo FromException(
                string exceptionName,
                Exception ex,
                bool isTerminating)
            {
                // Without an inner exception, both inner values are null, and From leaves out the
                // inner fields.
                return From(
                    exceptionName,
                    ex.Message,
                    ex.StackTrace,
                    ex.InnerException?.Message,
                    ex.InnerException?.StackTrace,
                    isTerminating);
            }

            internal static EventWithExtraInfo FromString(
                string exceptionName,
                string message,
                string stackTrace,
                bool isTerminating)
            {
                return From(
                    exceptionName,
                    message,
                    stackTrace,
                    null,
                    null,
                    isTerminating);
            }

            static EventWithExtraInfo From(
                string exceptionName,
                string message,
                string stackTrace,
                string innerMessage,
                string innerStackTrace,
                bool isTerminating)
            {
                // For example, name X, message "a:b", isTerminating true and a null trace give
                // "type=X:message=a_b:isterminating=True:stacktrace=". The exception name is not
                // normalized.
                string extraInfo = string.Format(
                    "type={0}" + EVENT_PROPERTY_SEPARATOR +
                    "message={1}" + EVENT_PROPERTY_SEPARATOR +
                    "isterminating={2}" + EVENT_PROPERTY_SEPARATOR +
                    "stacktrace={3}",
                    exceptionName,
                    NormalizePropertyValue(message),
                    isTerminating,
                    NormalizePropertyValue(stackTrace));

                // FromString always passes null here, so only FromException with an inner
                // exception adds these two fields.
                if (innerMessage != null)
                {
                    extraInfo += string.Format(
                    EVENT_PROPERTY_SEPARATOR + "innermessage={0}" + EVENT_PROPERTY_SEPARATOR +
                    "innerstacktrace={1}",
                    NormalizePropertyValue(innerMessage),
                    NormalizePropertyValue(innerStackTrace));
                }

                return new EventWithExtraInfo(EventName.PlasticException, extraInfo);
            }

            static string NormalizePropertyValue(string eventValue)
            {
                // A null value is written as an empty string after its key.
                if (eventValue == null)
                    return string.Empty;

                return eventValue.Replace(
                    EVENT_PROPERTY_SEPARATOR,
                    EVENT_PROPERTY_SEPARATOR_REPLACEMENT);
            }

            const string EVENT_PROPERTY_SEPARATOR = ":";
            const string EVENT_PROPERTY_SEPARATOR_REPLACEMENT = "_";
        }

        public static void ForException(
            TrackEvent.Func<EventCloudOrganizationInfo> getCloudOrganization,
            string exceptionName,
            Exception ex,
            bool isTerminating)
        {
            // The exception is captured and formatted only when TrackEvent.Async invokes the
            // delegate.
            TrackEvent.Async(
                EventType.Exception, getCloudOrganization,
                () => BuildExceptionEvent.FromException(exceptionName, ex, isTerminating));
        }

        public static void ForString(
            TrackEvent.Func<EventCloudOrganizationInfo> getCloudOrganization,
            string exceptionName,
            string exceptionMessage,
            string exceptionStackTrace,
            bool isTerminating)
        {
            TrackEvent.Async(
                EventType.Exception, getCloudOrganization,
                () => BuildExceptionEvent.FromString(exceptionName, exceptionMessage, exceptionStackTrace, isTerminating));
        }

        public static class Types
        {
            /// <summary>
            /// Name used for exceptions that were not handled anywhere else.
            /// </summary>
            public const string UnhandledException = "UnhandledException";

            public static class UnityPackage
            {
                public const string LogExceptionMessage = "LogExceptionMessage";
            }
        }
    }
}
