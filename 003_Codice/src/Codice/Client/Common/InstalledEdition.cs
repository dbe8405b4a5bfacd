/*
 * Maps the installed edition to a config string. Cloud is checked before DVCS, and anything else
 * reports the team-or-enterprise value.
 */
namespace Codice.Client.Common
{
    public static class InstalledEdition
    {
        public const string CLOUD_CONFIG_VALUE = "cloud";
        public const string DVCS_CONFIG_VALUE = "dvcs";
        public const string TEAM_OR_ENTERPRISE_CONFIG_VALUE = "team_or_enterprise";

        public static string Get()
        {
            if (EditionToken.IsCloudEdition())
                return CLOUD_CONFIG_VALUE;

            if (EditionToken.IsDvcsEdition())
                return DVCS_CONFIG_VALUE;

            return TEAM_OR_ENTERPRISE_CONFIG_VALUE;
        }
    }
}
