// The server's per-call authentication: each call's credentials are checked against the users
// that the server was started with (SetUsers: user name -> clear password). A user/password call
// passes when the user is known and its one-way ciphered password matches; a single-sign-on call
// passes when the user is known and its token is the password the server was given for it; every
// other call is refused. The pre-login calls that a client sends with an empty call context (GetSeid,
// GetWorkingMode) run unauthenticated: their handlers check what they are sent.
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.Utils;

using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.Server
{
    public static class AuthPerCall
    {
        public static void SetUsers(IDictionary<string, string> usersAndPasswords)
        {
            mUsers = usersAndPasswords;
        }

        public static bool RunPlasticProto(
            string organization,
            Credentials credentials,
            PlasticMethods method,
            PlasticMethodCall methodCall,
            short clientFullVersion)
        {
            if (method == PlasticMethods.GetSeid || method == PlasticMethods.GetWorkingMode)
                return false;

            if (credentials == null || credentials.User == null
                || (credentials.Mode != SEIDWorkingMode.UPWorkingMode
                    && credentials.Mode != SEIDWorkingMode.SSOWorkingMode))
                throw new CmInvalidCredentialsException();

            string password;
            IDictionary<string, string> users = mUsers;
            if (users == null || !users.TryGetValue(credentials.User.Data, out password))
                throw new CmUserUnknownException(credentials.User.Data);

            if (credentials.Mode == SEIDWorkingMode.SSOWorkingMode
                ? credentials.User.Password != password
                : credentials.User.Password != CryptoServices.GetOneWayCipherPassword(password, false)
                    && credentials.User.Password != CryptoServices.GetOneWayCipherPassword(password, true))
                throw new CmInvalidPasswordException();

            methodCall.SetCurrentUserFromSeid(credentials.User);
            return true;
        }

        static IDictionary<string, string> mUsers;
    }
}
