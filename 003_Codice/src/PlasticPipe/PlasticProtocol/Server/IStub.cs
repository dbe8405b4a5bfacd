/*
 * A server-side handler: Handles tells whether it serves a method, and ProcessMessage reads that
 * method's request and returns the response.
 */
using Codice.CM.Common.Serialization;

using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.PlasticProtocol.Server
{
    public interface IStub
    {
        bool Handles(PlasticMethods method);

        INetworkMessage ProcessMessage(
            PlasticMethods method, PlasticBinaryReader reader, IStubReadFinished finished);
    }
}
