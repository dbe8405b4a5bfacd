using System.Collections.Generic;
using System.IO;

namespace Codice.LogWrapper
{
    public class Configurator
    {
        private Configurator()
        {
        }

        public static void Configure(string path)
        {
            // ExceptionsHandling: Call Log.Configure() directly
            // We should not fail at this point.
            if (!File.Exists(path))
                return;

            NetLogger.Configure(path);
        }

        public static void ConfigureAndWatch(string path)
        {
            // ExceptionsHandling: Call Log.Configure() directly
            // We should not fail at this point.
            if (!File.Exists(path))
                return;

            NetLogger.ConfigureAndWatch(path);
        }

        public static void ConfigureAndWatchWithCustomProperties(
            string path, Dictionary<string, string> customLogProperties)
        {
            // Same as the others: a missing file skips configuring and the custom properties are
            // not applied.
            if (!File.Exists(path))
                return;

            NetLogger.ConfigureAndWatchWithCustomProperties(path, customLogProperties);
        }
    }
}
