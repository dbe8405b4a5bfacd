/*
 * A context-change message carrying a security context and an import author; SetSecurityCtx sets
 * both together.
 */
using Codice.CM.Common;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public interface ISecCtxChange : INetworkMessage
    {
        CmCallContext.SecurityContext GetSecurityCtx();

        string GetImportAuthor();

        void SetSecurityCtx(CmCallContext.SecurityContext ctx, string importAuthor);
    }
}
