/*
 * Stores sign-in results for a server: the access token, a profile in SSO working mode, and the
 * client configuration in SSO working mode. Each uses an empty value for the last argument.
 */
using Codice.CM.Common;
using PlasticGui;
using PlasticGui.Configuration.TeamEdition;

namespace VcsTray.CloudDrive.Welcome.Operations;

public class SaveConfiguration : ISaveConfiguration
{
    void ISaveConfiguration.WriteToTokensConf(string server, string user, string accessToken)
    {
        // The user name is passed both as the token's user and as its last argument.
        Plastic.API.SaveToken(server, user, accessToken, user);
    }

    void ISaveConfiguration.WriteToProfilesConf(string server, string user)
    {
        ProfilesConfig.SaveProfile(server, SEIDWorkingMode.SSOWorkingMode, user, string.Empty);
    }

    void ISaveConfiguration.WriteToClientConf(string server, string user)
    {
        ConfigurationActions.SaveClientConfig(
            server, SEIDWorkingMode.SSOWorkingMode, user, string.Empty);
    }
}
