/*
 * Turns macOS App Nap off or back on for an application bundle by running the defaults tool to
 * read and write its NSAppSleepDisabled preference. Disable and Enable each read the current value
 * first and write only when it differs. Both do nothing for a null or empty path.
 */
using Codice.LogWrapper;

namespace VcsTray.Startup
{
    internal static class MacOsAppNap
    {
        internal static void Disable(string appPath)
        {
            if (string.IsNullOrEmpty(appPath))
                return;

            if (IsNSAppSleepDisabled(appPath))
                return;

            SetNSAppSleepDisabledAs(appPath, true);
        }

        internal static void Enable(string appPath)
        {
            if (string.IsNullOrEmpty(appPath))
                return;

            if (!IsNSAppSleepDisabled(appPath))
                return;

            SetNSAppSleepDisabledAs(appPath, false);
        }

        static void SetNSAppSleepDisabledAs(string appPath, bool isDisabled)
        {
            string defaultsPath = "/usr/bin/defaults";
            string defaultsArguments = string.Format(
                " write -app \"{0}\" NSAppSleepDisabled -bool {1}",
                EscapeQuotes(appPath), isDisabled ? "YES" : "NO");

            RunCommand.ForArguments(defaultsPath, defaultsArguments);
        }

        static bool IsNSAppSleepDisabled(string appPath)
        {
            string defaultsPath = "/usr/bin/defaults";
            string defaultsArguments = string.Format(
                " read -app \"{0}\" NSAppSleepDisabled",
                EscapeQuotes(appPath));

            string result = RunCommand.ForArguments(defaultsPath, defaultsArguments);

            // defaults prints a true boolean as 1, so trimmed output "1" means App Nap is already
            // disabled. Any other output, including empty output, counts as not disabled.
            return result.Trim() == "1";
        }

        static string EscapeQuotes(string value)
        {
            return value.Replace("\"", "\\\"");
        }
    }
}
