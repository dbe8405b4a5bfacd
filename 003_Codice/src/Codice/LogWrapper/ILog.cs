/*
 * Logging contract with five levels, Debug through Fatal. Each level takes a plain message, a
 * message with an exception, or a format string with arguments. Only Debug and Info have enabled
 * checks, which let callers skip building messages that would be dropped.
 */
using System;

namespace Codice.LogWrapper
{
    public interface ILog
    {
        bool IsDebugEnabled();
        bool IsInfoEnabled();

        void Debug(object message);
        void Debug(object message, Exception exception);
        void DebugFormat(string format, params object[] args);

        void Info(object message);
        void Info(object message, Exception exception);
        void InfoFormat(string format, params object[] args);

        void Warn(object message);
        void Warn(object message, Exception exception);
        void WarnFormat(string format, params object[] args);

        void Error(object message);
        void Error(object message, Exception exception);
        void ErrorFormat(string format, params object[] args);

        void Fatal(object message);
        void Fatal(object message, Exception exception);
        void FatalFormat(string format, params object[] args);
    }
}
