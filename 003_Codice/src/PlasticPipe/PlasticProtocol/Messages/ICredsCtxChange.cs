/*
 * A context-change message carrying user credentials, read and set through two methods.
 */
using Codice.CM.Common;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public interface ICredsCtxChange : INetworkMessage
    {
        Credentials GetUserCredentials();

        void SetUserCredentials(Credentials creds);
    }
}
