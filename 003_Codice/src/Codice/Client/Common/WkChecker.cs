using System;

namespace Codice.Client.Common
{
    /// <summary>
    /// Tells the workspace metadata folder (".plastic" unless the client configuration names
    /// another) from the workspace's own content.
    /// </summary>
    public static class WkChecker
    {
        public static bool IsWkConfigDir(string name)
        {
            string wkConfigDir = ClientConfig.IsConfigured()
                ? ClientConfig.Get().GetWkConfigDir() : DEFAULT_WKCONFIG_DIR;

            return string.Equals(name, wkConfigDir, StringComparison.OrdinalIgnoreCase);
        }

        const string DEFAULT_WKCONFIG_DIR = ".plastic";
    }
}
