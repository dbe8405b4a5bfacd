/*
 * A context-change message that reports its ChangeInCallContext kind and accepts a version.
 */
namespace PlasticPipe.PlasticProtocol.Messages
{
    public interface ICtxChangeMsg : INetworkMessage
    {
        ChangeInCallContext GetType();

        void SetVersion(byte version);
    }
}
