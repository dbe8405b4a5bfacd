/*
 * Provides shorthand logging calls and composable ILogger implementations: a no-op sink, a fan-out
 * chain, a prefixing wrapper and a severity filter. Each wrapper holds an inner logger and
 * forwards a LogEntry to it, so they can be stacked, for example a PrefixLogger over a LogFilter
 * over a LogChain.
 */
using System;
using System.Collections.Generic;

namespace VcsTray.Vfs.AlnoVex.Logging
{
    public static class LoggerExtensions
    {
        public static void Log(this ILogger logger, LoggingEventType severity, string message, Exception exception = null)
        {
            logger.Log(new LogEntry(severity, message, exception));
        }
        public static void Log(this ILogger logger, string message)
        {
            logger.Log(new LogEntry(LoggingEventType.Information, message));
        }
        public static void Log(this ILogger logger, Exception exception)
        {
            // exception.Message is read before any entry exists, so a null exception throws a
            // NullReferenceException here instead of being logged.
            logger.Log(new LogEntry(LoggingEventType.Error, exception.Message, exception));
        }
        public static void Error(this ILogger logger, string message)
        {
            logger.Log(new LogEntry(LoggingEventType.Error, message));
        }
        public static void Error(this ILogger logger, Exception exception, string message)
        {
            logger.Log(new LogEntry(LoggingEventType.Error, message, exception));
        }
    }

    public class NullLogger : ILogger
    {
        /// <summary>
        /// A single shared instance; the private constructor stops anyone from creating others.
        /// </summary>
        private static ILogger m_Instance = new NullLogger();
        public static ILogger Instance
        {
            get
            {
                return m_Instance;
            }
        }
        private NullLogger()
        {

        }
        public void Log(LogEntry entry)
        {

        }
    }
    /// <summary>
    /// simple Log chaining class.
    /// </summary>
    public class LogChain : ILogger
    {
        List<ILogger> m_Logs;
        public LogChain(params ILogger[] LogChains)
        {
            // The params array is copied into a list, so later changes to the caller's array do
            // not affect the chain.
            m_Logs = new List<ILogger>(LogChains);
        }
        public void Log(LogEntry entry)
        {
            // Every logger receives the same LogEntry instance, in constructor order; an exception
            // from one logger stops the ones after it.
            foreach (ILogger log in m_Logs)
                log.Log(entry);
        }
    }

    /// <summary>
    /// PrefixLogger adds a prefix to logged messages for subsystems.
    /// </summary>
    public class PrefixLogger : ILogger
    {
        ILogger m_Log;
        string m_Prefix;

        public PrefixLogger(string prefix, ILogger log)
        {
            m_Log = log;
            m_Prefix = prefix;
        }
        public void Log(LogEntry entry)
        {
            // With a null inner logger, entries are dropped silently.
            if (m_Log != null)
            {
                // Entries are immutable, so a new one is built. Example: prefix "Vfs: " and
                // message "mounted" give "Vfs: mounted"; an empty message becomes "Vfs: ", which
                // LogEntry.ToString then prints.
                LogEntry newEntry = new LogEntry(entry.Severity, m_Prefix + entry.Message, entry.Exception);
                m_Log.Log(newEntry);
            }
        }
    }

    /// <summary>
    /// LogFilter - used to filter certain LoggingEventType messages from further propagation along the chain
    /// </summary>
    public class LogFilter : ILogger
    {
        ILogger m_Log;
        HashSet<LoggingEventType> m_Filter;

        public LogFilter(ILogger log, params LoggingEventType[] toFilter)
        {
            m_Log = log;
            // Duplicate severities collapse in the set; with no severities given, every entry
            // passes.
            m_Filter = new HashSet<LoggingEventType>(toFilter);
        }
        public void Log(LogEntry entry)
        {
            // Listed severities stop here and are never forwarded.
            if (m_Filter.Contains(entry.Severity))
                return;
            m_Log.Log(entry);
        }
    }
}
