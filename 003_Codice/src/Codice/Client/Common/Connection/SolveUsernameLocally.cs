/*
 * Works out which user name a server call will authenticate as, without contacting the server. For
 * the configured default server it reads the client configuration. For any other server it reads
 * the stored profile. For a cloud server without a profile, it takes the user from a cached auth
 * token matching the SEID data. SolveFromSecurityConfig pulls the user name out of a security
 * config string according to the working mode.
 */
using System;
using System.Collections.Generic;

using PlasticPipe;

using Codice.CM.Common;
using Codice.CM.SEIDInfo;
using static Codice.Client.Common.Connection.GetCredentials;

namespace Codice.Client.Common.Connection
{
    static class SolveUsernameLocally
    {
        internal static bool TrySolveFromConfiguration(
            PlasticServer serverToAuthenticate,
            string seidData,
            ClientConfLoginInfo loginInfo,
            IAuthTokenCache authTokenCache,
            ProfileManager profileManager,
            out string userName)
        {
            // Without login info, defaultServer is null, and loginInfo is only read after the
            // server matched it.
            PlasticServer defaultServer = loginInfo != null ?
                CmConnection.Get().GetBuildPlasticServer().FromString(loginInfo.DefaultServer) : null;

            // if server is the default one, we can assume the username comes from
            // the security config specified in the client.conf
            if (serverToAuthenticate.EqualsTo(defaultServer))
            {
                userName = SolveFromSecurityConfig(
                    loginInfo.SecurityConfig, loginInfo.WorkingMode);
                return !string.IsNullOrEmpty(userName);
            }

            ServerProfile profile = profileManager.GetProfileForServer(
                serverToAuthenticate.OriginalUrl);
            // A profile is used whenever one exists, even if its security config yields no user
            // name; in that case the result is false and the token cache is not tried.
            if (profile != null)
            {
                userName = SolveFromSecurityConfig(
                    profile.SecurityConfig, profile.WorkingMode);
                return !string.IsNullOrEmpty(userName);
            }

            if (!serverToAuthenticate.IsCloud)
            {
                userName = string.Empty;
                return false;
            }

            // if the server is cloud, we can check if, for the org/region we're
            // refering to, we have a valid cloud authtoken; if so, then we'll take
            // the username out of the authtoken
            List<AuthTokenEntry> tokens;
            if (!authTokenCache.TryFindTokensForCloudServerBySeidData(
                    seidData, out tokens))
            {
                userName = string.Empty;
                return false;
            }

            // When several tokens match, the user of the first one is returned.
            userName = tokens[0].User;
            return true;
        }

        /// <summary>
        /// In SSO, OIDC and SAML modes the whole string is the user name. In UP mode the user is
        /// extracted from it, and in AD and Name modes the current OS user is returned and the
        /// string is ignored. LDAP returns the parsed username. If parsing fails, no later branch
        /// matches and InvalidOperationException is thrown, as it is for any other mode.
        /// </summary>
        internal static string SolveFromSecurityConfig(
            string securityConfig, SEIDWorkingMode workingMode)
        {
            if (workingMode == SEIDWorkingMode.SSOWorkingMode ||
                workingMode == SEIDWorkingMode.OIDCWorkingMode ||
                workingMode == SEIDWorkingMode.SAMLWorkingMode)
            {
                return securityConfig;
            }

            if (workingMode == SEIDWorkingMode.LDAPWorkingMode)
            {
                LdapParameters ldapParameters;
                if (TryParseLdapParameters.TryFromSecurityConfigString(
                        securityConfig, out ldapParameters))
                {
                    return ldapParameters.username;
                }
            }

            if (workingMode == SEIDWorkingMode.UPWorkingMode)
                return UserPasswordServices.GetUser(securityConfig);

            if (workingMode == SEIDWorkingMode.ADWorkingMode ||
                workingMode == SEIDWorkingMode.NameWorkingMode)
                return Environment.UserName;

            throw new InvalidOperationException();
        }
    }
}
