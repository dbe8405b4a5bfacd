/*
 * GetLogger wraps the named log4net logger of this assembly's repository in a new NetLog;
 * SetThreadContextProperty sets a log4net per-thread property.
 */
using System.Reflection;

namespace Codice.LogWrapper
{
    public static class LogManager
    {
        public static ILog GetLogger(string name)
        {
            return new NetLog(log4net.LogManager.GetLogger(
                typeof(LogManager).Assembly, name));
        }

        public static void SetThreadContextProperty(string name, object value)
        {
            log4net.ThreadContext.Properties[name] = value;
        }
    }
}
