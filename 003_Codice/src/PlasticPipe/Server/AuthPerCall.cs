// STAND-IN: the server's per-call authentication (checking the caller's credentials against the
// server's users and groups) is not part of the first commit. Until it is, this stand-in refuses
// every call that ConnectionFromClient asks it to authenticate: no call runs unauthenticated.
using Codice.CM.Common;

using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.Server
{
    public static class AuthPerCall
    {
        public static bool RunPlasticProto(
            string organization,
            Credentials credentials,
            PlasticMethods method,
            PlasticMethodCall methodCall,
            short clientFullVersion)
        {
            throw new CmAuthenticationException(
                "The server's per-call authentication is not available: call refused.");
        }
    }
}
