using Codice.Client.Common;
using Codice.CM.Common;

namespace Codice.Client.BaseCommands
{
    /// <summary>
    /// The language the client shows its messages in: the one that client.conf names, else the
    /// one of the current culture.
    /// </summary>
    public static class GetClientLanguage
    {
        public static string ToUse()
        {
            return ToUseFromConfigAndCulture(
                ClientConfig.Get().GetLanguage(),
                GetLanguage.FromCurrentCulture());
        }

        public static string ToUseFromConfigAndCulture(
            string configLanguage, string cultureLanguage)
        {
            if (!string.IsNullOrEmpty(configLanguage))
                return configLanguage;

            return cultureLanguage;
        }
    }
}
