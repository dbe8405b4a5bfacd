/*
 * Helpers that check whether a server answers, using the configured workspace server when none is
 * given. They also tell whether an exception reports a client version the server does not accept.
 */
using System;

using Codice.CM.Common;

namespace Codice.Client.Common.Connection
{
    public static class ConnectionChecker
    {
        public static bool CheckConnection()
        {
            return CheckConnection(ClientConfig.Get().GetWorkspaceServer());
        }

        public static bool CheckConnection(string server)
        {
            return CmConnection.Get().GetRepositoryHandler(server).CheckConnection();
        }

        public static bool IsInValidClientVersion(Exception ex)
        {
            // Other exceptions are recognized by comparing the start of their message with the
            // localized text. Client exceptions are recognized by an exact key message.
            if (ex is not CmClientException)
            {
                return ex.Message.StartsWith(CommonTypesLocalization.GetString(
                    CommonTypesLocalization.Name.ClientVersionDoesntMatch));
            }

            string keyMessage = ((CmException)ex).KeyMessage;
            return keyMessage == "CLIENT_VERSION_DOESNT_MATCH";
        }
    }
}
