/*
 * Exception for a missing client configuration. It carries the ERROR_CLIENTCONFIGNOTFOUND key, the
 * file path and a GUI application name chosen by platform: Windows, then macOS, otherwise the GTK
 * name.
 */
using Codice.Utils;

namespace Codice.Client.Common
{
    public class NotConfiguredClientException : CmClientException
    {
        public NotConfiguredClientException(string fileName)
            : base("ERROR_CLIENTCONFIGNOTFOUND",
                    fileName,
                    GetGuiAppNameOsDependant())
        {
        }

        static string GetGuiAppNameOsDependant()
        {
            if (PlatformIdentifier.IsWindows())
                return "plastic";

            if (PlatformIdentifier.IsMac())
                return "macplastic";

            return "gtkplastic";
        }
    }
}
