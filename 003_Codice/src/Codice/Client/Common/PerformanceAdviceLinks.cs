/*
 * Maps a status performance threshold name to a help link. For each of the three known names, the
 * link is read from the Status section of performancelinks.conf under its own key, with a built-in
 * default passed alongside. Any other name gives an empty string.
 */
using Codice.Utils;

namespace Codice.Client.Common
{
    public static class PerformanceAdviceLinks
    {
        public static string GetLinkForStatusThreshold(string threshold)
        {
            // The section is fetched on every call, even when the threshold name is unknown.
            ConfigurationSection statusSection = ConfigurationManager.GetSection(
                LINKS_FILE, STATUS_SECTION);

            // Names must match exactly, including case.
            switch (threshold)
            {
                case "TooManyPrivates":
                    return statusSection.GetString(TOO_MANY_PRIVATES, DEFAULT_TOO_MANY_PRIVATES);
                case "TooMuchTimeFindingMoved":
                    return statusSection.GetString(TOO_MUCH_TIME_MOVED, DEFAULT_TOO_MUCH_TIME_MOVED);
                case "TooMuchTimeFindingChanged":
                    return statusSection.GetString(TOO_MUCH_TIME_CHANGED, DEFAULT_TOO_MUCH_TIME_CHANGED);
                default:
                    return string.Empty;
            }
        }

        const string LINKS_FILE = "performancelinks.conf";

        const string STATUS_SECTION = "Status";
        const string TOO_MANY_PRIVATES = "privates_threshold";
        const string DEFAULT_TOO_MANY_PRIVATES = "https://help.example/download/help/statusperfhintsignoreprivates";
        const string TOO_MUCH_TIME_MOVED = "moved_threshold";
        const string DEFAULT_TOO_MUCH_TIME_MOVED = "https://help.example/download/help/statusperfhintsmoved";
        const string TOO_MUCH_TIME_CHANGED = "changed_threshold";
        const string DEFAULT_TOO_MUCH_TIME_CHANGED = "https://help.example/download/help/statusperfhintschanged";
    }
}
