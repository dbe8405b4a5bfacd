/*
 * Obtains credentials for connecting to a server and takes a cloud path or an on-premises path
 * depending on server.IsCloud. Both paths can show a dialog through the IGui callback.
 * AskUserForCredentials wraps that call, so a missing GUI counts as a cancelled dialog. After the
 * dialog, a path either returns the dialog's credentials unchanged or passes the typed user and
 * password to an IGetCredentials method, whose result is returned. A null result means no
 * credentials were obtained. The out userName and password stay empty unless a dialog succeeded.
 */
using Codice.CM.Common;

using PlasticPipe;

namespace Codice.Client.Common.Connection
{
    public static class AskCredentialsToUser
    {
        public interface IGui
        {
            DialogData AskUserForCredentials(string server, SEIDWorkingMode seidWorkingMode);
        }

        /// <summary>
        /// Only ResolveCloudRegion changes behaviour here: on the cloud path it returns the dialog
        /// credentials as they are and skips the exchange with FromLdapServer.
        /// </summary>
        public enum Reason
        {
            ConnectToServer,
            ResolveCloudRegion,
            InvalidCredentials
        }

        /// <summary>
        /// Result of one dialog, built only through Failure and Success, so Succeeded and
        /// Credentials are always set together.
        /// </summary>
        public class DialogData
        {
            public readonly bool Succeeded;
            public readonly Credentials Credentials;

            /// <summary>
            /// The credentials are built from null and the requested mode. The callers here check
            /// Succeeded first and never read them after a failure.
            /// </summary>
            public static DialogData Failure(SEIDWorkingMode seidWorkingMode)
            {
                return new DialogData(false, new Credentials(null, seidWorkingMode));
            }

            public static DialogData Success(Credentials credentials)
            {
                return new DialogData(true, credentials);
            }

            DialogData(bool dialogSucceeded, Credentials credentials)
            {
                Succeeded = dialogSucceeded;
                Credentials = credentials;
            }
        }

        public static Credentials GetCredentials(
            IGui gui,
            PlasticServer server,
            SEIDWorkingMode serverWorkingMode,
            Reason reason,
            GetCredentials.IGetCredentials getCredentials,
            out string userName,
            out string password)
        {
            // Reason is used only on the cloud path and serverWorkingMode only on the on-premises
            // path.
            if (server.IsCloud)
            {
                return GetCredentialsForCloud(
                    server, reason, gui, getCredentials,
                    out userName, out password);
            }

            return GetCredentialsForOnPrem(
                server, serverWorkingMode, gui, getCredentials, out userName, out password);
        }

        static Credentials GetCredentialsForCloud(
            PlasticServer server,
            Reason reason,
            IGui gui,
            GetCredentials.IGetCredentials getCredentials,
            out string userName,
            out string password)
        {
            userName = string.Empty;
            password = string.Empty;

            // The cloud dialog is always opened in SSO mode, whatever mode the server uses. The
            // mode of the credentials it returns decides the step below.
            DialogData data = AskUserForCredentials(
                server.OriginalUrl, SEIDWorkingMode.SSOWorkingMode, gui);

            if (!data.Succeeded)
            {
                return null;
            }

            userName = data.Credentials.User.Data;
            password = data.Credentials.User.Password;

            // Example: a dialog returning non-SSO credentials with reason ConnectToServer goes on
            // to FromLdapServer, while the same dialog with ResolveCloudRegion returns its
            // credentials unchanged.
            if (data.Credentials.Mode == SEIDWorkingMode.SSOWorkingMode ||
                reason == Reason.ResolveCloudRegion)
            {
                return data.Credentials;
            }

            // we are signing in with ldap credentials.
            // In that case, the ldap user might not be registered in cloud
            // so we need to get an SSOWorkingMode user token
            // with the non-ldap user of that account.
            return getCredentials.FromLdapServer(
                server, data.Credentials.User.Data, data.Credentials.User.Password);
        }

        static Credentials GetCredentialsForOnPrem(
            PlasticServer server,
            SEIDWorkingMode serverWorkingMode,
            IGui gui,
            GetCredentials.IGetCredentials getCredentials,
            out string userName,
            out string password)
        {

            // Preset so that every early return leaves the out values empty, including the modes
            // that show no dialog.
            userName = string.Empty;
            password = string.Empty;

            //For the SEIDWorkingMode.NameWorkingMode, we
            //don't need to ask for credentials because is a null
            //authentication so any user&password combination will return
            //a token.
            if (serverWorkingMode == SEIDWorkingMode.NameWorkingMode ||
                serverWorkingMode == SEIDWorkingMode.NameIDWorkingMode ||
                serverWorkingMode == SEIDWorkingMode.ADWorkingMode)
            {
                return getCredentials.FromNotUserPasswordMode(server, serverWorkingMode);
            }

            if (serverWorkingMode != SEIDWorkingMode.UPWorkingMode &&
                serverWorkingMode != SEIDWorkingMode.LDAPWorkingMode &&
                serverWorkingMode != SEIDWorkingMode.OIDCWorkingMode &&
                serverWorkingMode != SEIDWorkingMode.SAMLWorkingMode)
            {
                // we get here in certain tests because of the workingmode is undefined (0)
                return null;
            }

            DialogData data = AskUserForCredentials(server.OriginalUrl, serverWorkingMode, gui);

            if (!data.Succeeded)
            {
                return null;
            }

            userName = data.Credentials.User.Data;
            password = data.Credentials.User.Password;

            // OIDC and SAML credentials from the dialog are returned as they are. Only UP and LDAP
            // users and passwords are exchanged with the server below.
            if (serverWorkingMode == SEIDWorkingMode.OIDCWorkingMode ||
                serverWorkingMode == SEIDWorkingMode.SAMLWorkingMode)
            {
                return data.Credentials;
            }

            return serverWorkingMode == SEIDWorkingMode.UPWorkingMode ?
                getCredentials.FromUpServer(server, userName, password) :
                getCredentials.FromLdapServer(server, userName, password);
        }

        static DialogData AskUserForCredentials(
            string server, SEIDWorkingMode seidWorkingMode,
            IGui gui)
        {
            // With no GUI, no dialog is shown and the failure makes both credential paths return
            // null.
            if (gui == null)
            {
                // the failure data will be processed as an error of not receiving credentials data from user.
                // it is intended
                return DialogData.Failure(seidWorkingMode);
            }

            return gui.AskUserForCredentials(server, seidWorkingMode);
        }
    }
}
