/*
 * Builds the call-context message and the three context-change messages, one per
 * ChangeInCallContext kind.
 */
namespace PlasticPipe.PlasticProtocol.Messages
{
    public interface ICallCtxMsgObjCreator
    {
        ICmCallContextMessage CreateCtxMsg();

        ITransactionCtxChange CreateTransCtxChangeMsg();

        ISecCtxChange CreateSecurityCtxChangeMsg();

        ICredsCtxChange CreateCredsCtxChangeMsg();
    }
}
