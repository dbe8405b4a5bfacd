/*
 * Forwards each ILog call unchanged to the one log4net.ILog given at construction. The enabled
 * checks read log4net's properties of the same names. The logging methods pass messages,
 * exceptions and format arguments straight through, so log4net's configuration decides filtering,
 * formatting and output.
 */
using System;

namespace Codice.LogWrapper
{
    /// <summary>
    /// ILog that hands every call on to a log4net logger.
    /// </summary>
    internal class NetLog : ILog
    {
        /// <summary>
        /// LogManager.GetLogger creates these around a logger from its assembly's repository.
        /// </summary>
        internal NetLog(log4net.ILog log)
        {
            mLog = log;
        }

        public bool IsDebugEnabled()
        {
            // Read on every call, so a configuration that log4net reloads takes effect at once.
            return mLog.IsDebugEnabled;
        }

        public bool IsInfoEnabled()
        {
            return mLog.IsInfoEnabled;
        }

        public void Debug(object message)
        {
            mLog.Debug(message);
        }

        public void Debug(object message, Exception exception)
        {
            // The exception goes to log4net separately, so its layout can render the exception
            // details.
            mLog.Debug(message, exception);
        }

        public void DebugFormat(string format, params object[] args)
        {
            // The arguments pass unformatted; log4net formats them only when Debug is enabled.
            mLog.DebugFormat(format, args);
        }

        public void Info(object message)
        {
            mLog.Info(message);
        }

        public void Info(object message, Exception exception)
        {
            mLog.Info(message, exception);
        }

        public void InfoFormat(string format, params object[] args)
        {
            mLog.InfoFormat(format, args);
        }

        public void Warn(object message)
        {
            mLog.Warn(message);
        }

        public void Warn(object message, Exception exception)
        {
            mLog.Warn(message, exception);
        }

        public void WarnFormat(string format, params object[] args)
        {
            mLog.WarnFormat(format, args);
        }

        public void Error(object message)
        {
            mLog.Error(message);
        }

        public void Error(object message, Exception exception)
        {
            mLog.Error(message, exception);
        }

        public void ErrorFormat(string format, params object[] args)
        {
            mLog.ErrorFormat(format, args);
        }

        public void Fatal(object message)
        {
            mLog.Fatal(message);
        }

        public void Fatal(object message, Exception exception)
        {
            mLog.Fatal(message, exception);
        }

        public void FatalFormat(string format, params object[] args)
        {
            mLog.FatalFormat(format, args);
        }

        /// <summary>
        /// Set once in the constructor and never replaced.
        /// </summary>
        readonly log4net.ILog mLog;
    }
}
