/*
 * Symlinks are supported on every non-Windows platform, and on Windows only when the client
 * configuration enables them.
 */
using Codice.Utils;

namespace Codice.Client.Common
{
    public static class SymlinkSupport
    {
        public static bool IsUnixOrEnabled()
        {
            return !PlatformIdentifier.IsWindows()
                || ClientConfig.Get().IsSymlinkSupportEnabledOnWindows();
        }
    }
}
