/*
 * Turns user-and-password security config into SEIDs for the user/password working mode and
 * resolves names on the server under those credentials. An instance holds either a config string
 * of the form user:storedPassword or a user and clear password pair. GetCurrentUserSEIDData reads
 * whichever is set and deciphers the stored password when it comes from config. It can then apply
 * a one-way cipher before putting the password in the SEID. GetSEIDFromName puts that SEID in the
 * call context for one server query.
 */
namespace Codice.Client.Common
{
    public class UserPasswordServices
    {
        public UserPasswordServices(string config)
        {
            mSecurityConfigData = config;
        }

        public UserPasswordServices(string user, string clearPasswd)
        {
            // A null config marks this instance as using mUser and mClearPassword instead of
            // parsing a config.
            mSecurityConfigData = null;
            mUser = user;
            mClearPassword = clearPasswd;
        }

        public static string GetUser(string config)
        {
            string user = string.Empty;

            // A null config returns an empty user, while a malformed or undecipherable config
            // throws from the parser.
            if (config != null)
            {
                string dummy;
                FillUserNameAndPasswordFromSecurityString(
                    config, out user, out dummy);
            }

            return user;
        }

        public CM.Common.SEID GetCurrentUserSEIDData(bool bCipherPassword)
        {
            string user;
            string clearPasswd;

            if (mSecurityConfigData != null)
            {
                FillUserNameAndPasswordFromSecurityString(
                    mSecurityConfigData, out user, out clearPasswd);
            }
            else
            {
                user = mUser;
                clearPasswd = mClearPassword;

                // An explicit pair with a null or empty user is rejected before any SEID is built.
                if (user == null || user == string.Empty)
                {
                    throw new CM.Common.CmException(
                        "USER_PASS_PROVIDER_CONFIG_MISSING");
                }
            }

            // The one-way cipher honors the client's FIPS setting, so the same clear password may
            // give different results depending on configuration.
            if (bCipherPassword)
                clearPasswd = Codice.Utils.CryptoServices.GetOneWayCipherPassword(
                    clearPasswd, ClientConfig.IsFIPSCompliant());

            return new CM.Common.SEID(user, false, clearPasswd);
        }

        static void FillUserNameAndPasswordFromSecurityString(
            string data, out string user, out string clearPasswd)
        {
            if (data == null)
                throw new CM.Common.CmException(
                    "USER_PASS_PROVIDER_CONFIG_MISSING");

            // Exactly one colon is required. dev:xyz splits into user dev and stored password xyz,
            // while a config with no colon, or with a colon inside the password, gives a token
            // count other than 2 and is rejected.
            string[] tokens = data.Split(":".ToCharArray());

            if (tokens.Length != 2)
                throw new CM.Common.CmException(
                    "INVALID_UP_CONFIG_DATA");

            user = tokens[0];
            clearPasswd = tokens[1];

            try
            {
                // Deciphers the stored half. On failure it throws a plain Exception whose message
                // starts with the localized corrupt-password text, followed by the original
                // message.
                clearPasswd = Codice.Utils.CryptoServices.GetClearPassword(clearPasswd);
            }
            catch (System.Exception ex)
            {
                throw new System.Exception(
                    ClientCommonLocalization.GetString(ClientCommonLocalization.Name.UpPasswordCorrupt) +
                    " " + CM.Common.Localization.GetCorrectExceptionMessage(ex.Message));
            }
        }

        public CM.Common.SEID GetSEIDFromName(string name, bool bIsGroup)
        {
            CM.Common.Credentials currentCredentials =
                new CM.Common.Credentials(GetCurrentUserSEIDData(true),
                    CM.Common.SEIDWorkingMode.UPWorkingMode);
            CM.Common.Credentials oldCredentials = null;

            // Previous credentials are saved only from an initialized context, and the finally
            // block puts them back even if the lookup throws.
            if (CM.Common.CmCallContext.Current.IsInitialized())
                oldCredentials = CM.Common.CmCallContext.Current.GetCredentials();

            try
            {
                CM.Common.CmCallContext.Current.SetCredentials(currentCredentials);

                // The handler is for the workspace server from client configuration and is fetched
                // after the new credentials are set.
                CM.Interfaces.ISecurityHandler securityHandler =
                    CmConnection.Get().GetSecurityHandler(ClientConfig.Get().GetWorkspaceServer());

                return securityHandler.GetSEIDFromName(name, bIsGroup);
            }
            finally
            {
                CM.Common.CmCallContext.Current.SetCredentials(oldCredentials);
            }
        }

        string mSecurityConfigData;
        string mUser;
        string mClearPassword;
    }
}
