/*
 * Points log4net's repository for this assembly at an XML file. Configure reads the file once, and
 * ConfigureAndWatch also reapplies it whenever the file changes. The custom-properties variant
 * first copies each pair into log4net's global context, then watches.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;

using log4net;
using log4net.Config;
using log4net.Repository;

namespace Codice.LogWrapper
{
    /// <summary>
    /// Configures log4net from an XML configuration file.
    /// </summary>
    internal static class NetLogger
    {
        internal static void Configure(string path)
        {
            XmlConfigurator.Configure(GetRepository(), new FileInfo(path));
        }

        internal static void ConfigureAndWatch(string path)
        {
            XmlConfigurator.ConfigureAndWatch(GetRepository(), new FileInfo(path));
        }

        internal static void ConfigureAndWatchWithCustomProperties(
            string path, Dictionary<string, string> customLogProperties)
        {
            // A null dictionary is allowed, and an existing global property with the same key is
            // overwritten.
            if (customLogProperties != null)
            {
                foreach (KeyValuePair<string, string> property in customLogProperties)
                    GlobalContext.Properties[property.Key] = property.Value;
            }

            ConfigureAndWatch(path);
        }

        static ILoggerRepository GetRepository()
        {
            return log4net.LogManager.GetRepository(typeof(NetLogger).Assembly);
        }
    }
}
