/*
 * Maps a working mode and its security config to a user name, and chooses the Windows or Unix
 * local SEID information source used across this namespace.
 */
using Codice.CM.Common;
using Codice.CM.SEIDInfo;
using Codice.Utils;

namespace Codice.Client.Common
{
    public class UserNameResolver
    {
        public UserNameResolver()
        {
            mSEIDInfo = SEIDInfoBuilder.Build();
        }

        public string GetUserName(
            SEIDWorkingMode mode,
            string config,
            string server)
        {
            // Any exception from parsing the config or from the server lookup is caught and turned
            // into an empty string, which an unlisted mode also returns.
            try
            {
                switch(mode)
                {
                    case SEIDWorkingMode.UPWorkingMode:
                        return UserPasswordServices.GetUser(config);
                    case SEIDWorkingMode.NameWorkingMode:
                    case SEIDWorkingMode.NameIDWorkingMode:
                        return mSEIDInfo.GetLocalUserName();
                    case SEIDWorkingMode.ADWorkingMode:
                        return Codice.Utils.CmEnvironment.UserName;
                    case SEIDWorkingMode.LDAPWorkingMode:
                        return ConvertLdapParameter.FromSecurityConfigString(config).username;
                    case SEIDWorkingMode.SSOWorkingMode:
                        // In SSO mode the config string is itself the user name.
                        return config;
                    case SEIDWorkingMode.OIDCWorkingMode:
                    case SEIDWorkingMode.SAMLWorkingMode:
                        // OIDC and SAML treat the config as SEID data and ask the given server for
                        // the matching name.
                        return UserInfo.Get().GetNameFromSeidOnServer(
                            server, new SEID(config, false));
                    default:
                        return string.Empty;
                }
            }
            catch
            {
                return string.Empty;
            }
        }

        ISEIDInfo mSEIDInfo = null;
    }

    static class SEIDInfoBuilder
    {
        internal static ISEIDInfo Build()
        {
            // Windows gets WinSEIDInfo; every other platform gets UnixSEIDInfo.
            if (PlatformIdentifier.IsWindows())
                return new WinSEIDInfo();

            return new UnixSEIDInfo();
        }
    }
}
