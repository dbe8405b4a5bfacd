/*
 * Contract for sending one method call with a request message to a server, filling a response
 * message, and counting bytes sent and received.
 */
using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.PlasticProtocol.Client
{
    public interface IInvokeMethod
    {
        void Invoke(
            PlasticServer plasticServer,
            PlasticMethods method,
            INetworkMessage msg,
            INetworkMessage response);

        ulong GetSentBytes();

        ulong GetRecvBytes();
    }
}
