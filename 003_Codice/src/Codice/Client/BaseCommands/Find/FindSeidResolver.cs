/*
 * Resolves users for find queries against the one server given at construction. The current user
 * comes from the stored remote credentials for that server, or is null when there are none, and
 * any other user is looked up by name on that server.
 */
using Codice.Client.Common;
using Codice.CM.Common;
using static Codice.CM.Common.AttributeChecker;

namespace Codice.Client.BaseCommands.Find
{
    public class FindSeidResolver : ISeidResolver
    {
        SEID ISeidResolver.GetCurrentUser()
        {
            Credentials credentials = CmConnection.Get().GetRemoteCreds(mServer);

            return credentials == null ? null : credentials.User;
        }

        SEID ISeidResolver.GetSEIDFromName(string userName)
        {
            return UserInfo.Get().GetSeidFromNameOnServer(
                mServer, userName, false);
        }

        public FindSeidResolver(string server)
        {
            mServer = server;
        }

        readonly string mServer;
    }
}
