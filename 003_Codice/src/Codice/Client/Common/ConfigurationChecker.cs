/*
 * Decides whether the client still needs configuring by checking the client configuration data for
 * a working mode, a usable security setting for that mode and a workspace server. Reading the
 * configuration never throws: any failure returns an empty data object, which then fails the
 * checks. If the recorded running edition differs from the installed one, the security and server
 * values are cleared on the data object and configuration is reported as needed.
 */
using System;

using Codice.LogWrapper;

namespace Codice.Client.Common
{
    public class ConfigurationChecker
    {
        public static bool NeedConfiguration()
        {
            ClientConfigData configData = GetClientConfigData();

            if (configData == null)
                return true;

            // Checks run in order: a null object, the user setup, then the server; the edition
            // check runs only after all of these pass.
            if (!CheckUsersConfiguration(configData) ||
                string.IsNullOrEmpty(configData.WorkspaceServer))
            {
                return true;
            }

            if (IsEditionMismatch(
                    configData.LastRunningEdition,
                    InstalledEdition.Get()))
            {
                mLog.Debug("Edition mismatch detected. Resetting 'SecurityConfig' " +
                    "and 'WorkspaceServer' client.conf configuration keys.");
                // Only the in-memory data object is changed here; nothing in this method writes it
                // back.
                configData.SecurityConfig = string.Empty;
                configData.WorkspaceServer = string.Empty;
                return true;
            }

            return false;
        }

        public static ClientConfigData GetClientConfigData()
        {
            try
            {
                ClientConfig clientConfig = ClientConfig.Get();
                return clientConfig.GetClientConfigData();
            }
            catch
            {
                return new ClientConfigData();
            }
        }

        /// <summary>
        /// A null or empty working mode fails; LDAP and user/password modes need a security string
        /// their own parser accepts, and any other mode passes without checks.
        /// </summary>
        static bool CheckUsersConfiguration(ClientConfigData confData)
        {
            if (confData.WorkingMode != null &&
                confData.WorkingMode != string.Empty)
            {
                if (confData.WorkingMode == Codice.CM.Common.
                        SEIDWorkingMode.LDAPWorkingMode.ToString())
                {
                    return CheckLDAPCSecurityConfigString(confData.SecurityConfig);
                }
                else if (confData.WorkingMode == Codice.CM.Common.
                            SEIDWorkingMode.UPWorkingMode.ToString())
                {
                    return CheckUPSecurityConfig(confData.SecurityConfig);
                }
                else
                    return true;
            }
            else
            {
                return false;
            }
        }

        static bool CheckLDAPCSecurityConfigString(string configStr)
        {
            if (configStr == null || configStr == string.Empty)
            {
                return false;
            }
            else
            {
                try
                {
                    // The parsed result is discarded; only whether parsing throws matters.
                    CM.SEIDInfo.ConvertLdapParameter.FromSecurityConfigString(
                        configStr);
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        static bool CheckUPSecurityConfig(string configStr)
        {
            if (configStr == null || configStr == string.Empty)
            {
                return false;
            }
            else
            {
                try
                {
                    // The string counts as valid only if the current user's data can be obtained
                    // from it without an exception.
                    UserPasswordServices upServices = new UserPasswordServices(
                        configStr);
                    upServices.GetCurrentUserSEIDData(false);
                }
                catch (Exception)
                {
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Never a mismatch for the Unity cloud drive process or when no previous edition was
        /// recorded; otherwise the editions are compared ignoring case.
        /// </summary>
        static bool IsEditionMismatch(
            string previousRunningEdition, string currentRunningEdition)
        {
            if (UnityCloudDriveProcess.IsCurrent())
                return false;

            if (string.IsNullOrEmpty(previousRunningEdition))
                return false;

            return !previousRunningEdition.Equals(
                currentRunningEdition, StringComparison.CurrentCultureIgnoreCase);
        }

        static readonly ILog mLog = LogManager.GetLogger("ConfigurationChecker");
    }
}
