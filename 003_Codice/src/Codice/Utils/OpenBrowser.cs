/*
 * Opens a URL with the default handler: through the shell on Windows, with open on Mac, and with
 * xdg-open elsewhere. Any exception is logged with its message and swallowed, so callers get no
 * result.
 */
using System;
using System.Diagnostics;

using Codice.LogWrapper;

namespace Codice.Utils
{
    public static class OpenBrowser
    {
        public static void TryOpen(string url)
        {
            try
            {
                Process.Start(BuildStartInfo(url))?.Dispose();
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Cannot open the browser at {0}: {1}", url, ex.Message);
            }
        }

        static ProcessStartInfo BuildStartInfo(string url)
        {
            if (PlatformIdentifier.IsWindows())
                return new ProcessStartInfo(url) { UseShellExecute = true };

            ProcessStartInfo result = new ProcessStartInfo(
                PlatformIdentifier.IsMac() ? "open" : "xdg-open");
            // ArgumentList passes the URL as a single argument, so spaces or & in it need no
            // quoting.
            result.ArgumentList.Add(url);
            result.UseShellExecute = false;
            return result;
        }

        static readonly ILog mLog = LogManager.GetLogger("OpenBrowser");
    }
}
