/*
 * Client-side implementation of the link handler interface that turns each call into one request
 * sent over the Plastic protocol. Each method fills a request message and creates an empty
 * response message. It passes both, with the server and a method identifier, to the injected
 * invoker, then returns the value read from the response. The server and invoker are set once in
 * the constructor and shared by every call.
 */
using Codice.CM.Interfaces;
using Codice.CM.Common;

using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.PlasticProtocol.Client.Proxies
{
    public class LinkHandlerProxy :
        ILinkHandler,
        IPlasticProtocolProxy
    {
        public LinkHandlerProxy(PlasticServer server, IInvokeMethod invokeMethod)
        {
            mServer = server;
            mInvokeMethod = invokeMethod;
        }

        LinkInfo ILinkHandler.GetLinkInfo(RepId repId, long linkId)
        {
            GetLinkInfoMessage message = new GetLinkInfoMessage();
            message.RepId = repId;
            message.LinkId = linkId;

            LinkInfoResponseMessage response = new LinkInfoResponseMessage();
            // Invoke receives the response object and the result is read from it afterwards, so
            // the response has to exist before the call.
            mInvokeMethod.Invoke(mServer, PlasticMethods.GetLinkInfo, message, response);
            return response.LinkInfo;
        }

        LinkInfo ILinkHandler.GetLinkInfoByName(RepId repId, string lnkName)
        {
            GetLinkInfoByNameMessage message = new GetLinkInfoByNameMessage();
            message.RepId = repId;
            message.LinkName = lnkName;

            LinkInfoResponseMessage response = new LinkInfoResponseMessage();
            // Same flow as the lookup by id, but the link is addressed by name and the reply
            // arrives in the same LinkInfoResponseMessage type.
            mInvokeMethod.Invoke(mServer, PlasticMethods.GetLinkInfoByName, message, response);
            return response.LinkInfo;
        }

        LinkInfo[] ILinkHandler.GetLinkList(RepId repId)
        {
            GetLinkListMessage message = new GetLinkListMessage();
            message.RepId = repId;

            LinkInfoArrayResponseMessage response = new LinkInfoArrayResponseMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.GetLinkList, message, response);
            return response.LinkInfoArray;
        }

        /// <summary>
        /// Hands out the invoker so callers can reach the channel this proxy sends through.
        /// </summary>
        IInvokeMethod IPlasticProtocolProxy.GetInvokeMethod()
        {
            return mInvokeMethod;
        }

        PlasticServer mServer;
        IInvokeMethod mInvokeMethod;
    }
}
