/*
 * A context-change message carrying one transaction id, with a getter and a setter.
 */
namespace PlasticPipe.PlasticProtocol.Messages
{
    public interface ITransactionCtxChange : INetworkMessage
    {
        System.Guid GetTransactionId();

        void SetTransactionId(System.Guid trId);
    }
}
