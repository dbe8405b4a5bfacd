// The server's per-call authentication: each call's credentials are checked against the users
// that the server was started with (AddUsers: user name -> clear password; a process that starts
// several servers adds the users of each). A user/password call
// passes when the user is known and its one-way ciphered password matches; a single-sign-on call
// passes when the user is known and its token is the password the server was given for it; every
// other call is refused. A call whose password is an access token that the server issued
// (AddAccessTokens: token -> AccessTokenInfo) passes for the token's owner until the token
// expires or is revoked, in any working mode; each use is stamped on the token. The pre-login
// calls that a client sends with an empty call context (GetSeid, GetWorkingMode) run
// unauthenticated: their handlers check what they are sent.
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.Utils;

using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.Server
{
    public static class AuthPerCall
    {
        public static void AddUsers(IDictionary<string, string> usersAndPasswords)
        {
            lock (mUsers)
                mUsers.Add(usersAndPasswords);
        }

        // Each dictionary is locked while it is read or changed.
        public static void AddAccessTokens(IDictionary<string, AccessTokenInfo> tokens)
        {
            lock (mTokens)
                mTokens.Add(tokens);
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

            if (credentials != null && credentials.User != null
                && IsValidAccessToken(credentials.User))
            {
                methodCall.SetCurrentUserFromSeid(credentials.User);
                return true;
            }

            if (credentials == null || credentials.User == null
                || (credentials.Mode != SEIDWorkingMode.UPWorkingMode
                    && credentials.Mode != SEIDWorkingMode.SSOWorkingMode))
                throw new CmInvalidCredentialsException();

            bool bKnownUser = false;
            bool bValidPassword = false;
            lock (mUsers)
            {
                foreach (IDictionary<string, string> users in mUsers)
                {
                    string password;
                    if (!users.TryGetValue(credentials.User.Data, out password))
                        continue;

                    bKnownUser = true;
                    bValidPassword |= credentials.Mode == SEIDWorkingMode.SSOWorkingMode
                        ? credentials.User.Password == password
                        : credentials.User.Password == CryptoServices.GetOneWayCipherPassword(password, false)
                            || credentials.User.Password == CryptoServices.GetOneWayCipherPassword(password, true);
                }
            }

            if (!bKnownUser)
                throw new CmUserUnknownException(credentials.User.Data);

            if (!bValidPassword)
                throw new CmInvalidPasswordException();

            methodCall.SetCurrentUserFromSeid(credentials.User);
            return true;
        }

        static bool IsValidAccessToken(SEID user)
        {
            if (user.Password == null)
                return false;

            lock (mTokens)
            {
                foreach (IDictionary<string, AccessTokenInfo> tokens in mTokens)
                {
                    lock (tokens)
                    {
                        AccessTokenInfo token;
                        if (!tokens.TryGetValue(user.Password, out token)
                            || token.Owner.Data != user.Data
                            || token.ExpirationUtcTimeStamp <= DateTime.UtcNow)
                            continue;

                        token.LastUseUtcTimeStamp = DateTime.UtcNow;
                        return true;
                    }
                }
            }
            return false;
        }

        static readonly List<IDictionary<string, string>> mUsers =
            new List<IDictionary<string, string>>();
        static readonly List<IDictionary<string, AccessTokenInfo>> mTokens =
            new List<IDictionary<string, AccessTokenInfo>>();
    }
}
