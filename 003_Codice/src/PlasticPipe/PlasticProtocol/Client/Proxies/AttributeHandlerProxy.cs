/*
 * Client-side proxy that forwards each attribute operation to a server as a remote call. Every
 * method packs its arguments into a request message and creates an empty response message. It then
 * calls IInvokeMethod.Invoke with the stored server and a PlasticMethods identifier, and returns a
 * field read from the filled response. Operations with no result pass a VoidMessage, and the
 * invoker is exposed through IPlasticProtocolProxy.
 */
using System.Collections.Generic;
using System.Collections;

using Codice.CM.Interfaces;
using Codice.CM.Common;
using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.PlasticProtocol.Client.Proxies
{
    public class AttributeHandlerProxy : IAttributeHandler, IPlasticProtocolProxy
    {
        /// <summary>
        /// The server and invoker are fixed for the proxy's lifetime, so every call goes to the
        /// same server through the same invoker.
        /// </summary>
        public AttributeHandlerProxy(
            PlasticServer server,
            IInvokeMethod invokeMethod)
        {
            mServer = server;
            mInvokeMethod = invokeMethod;
        }

        #region IAttributeHandler implementation

        /// <summary>
        /// Sends all object ids and values in one request. The two arrays are passed as given, with
        /// no length check here.
        /// </summary>
        void IAttributeHandler.AddAttributesToObjects(
            RepId repId,
            long attributeId,
            long[] objectIds,
            string[] attributeValues)
        {
            AddAttributesToObjectsMessage request = new AddAttributesToObjectsMessage();
            request.RepId = repId;
            request.AttributeId = attributeId;
            request.ObjectIds = objectIds;
            request.AttributeValues = attributeValues;

            VoidMessage response = new VoidMessage();

            // A VoidMessage is passed because this operation returns nothing; the call still goes
            // through Invoke like the others.
            mInvokeMethod.Invoke(mServer, PlasticMethods.AddAttributesToObjects, request, response);
        }

        /// <summary>
        /// The server's reply, not the AttributeInfo passed in, is what the caller gets back.
        /// </summary>
        AttributeInfo IAttributeHandler.CreateAttribute(RepId repId, AttributeInfo attrInfo)
        {
            CreateAttributeMessage request = new CreateAttributeMessage();
            request.RepId = repId;
            request.AttributeInfo = attrInfo;

            AttributeInfoResponseMessage response = new AttributeInfoResponseMessage();

            mInvokeMethod.Invoke(mServer, PlasticMethods.CreateAttribute, request, response);

            // Read only after Invoke returns, because Invoke is what fills the response message.
            return response.AttributeInfo;
        }

        void IAttributeHandler.DeleteAttribute(RepId repId, long attributeId)
        {
            DeleteAttributeMessage request = new DeleteAttributeMessage();
            request.RepId = repId;
            request.AttributeId = attributeId;

            VoidMessage response = new VoidMessage();

            mInvokeMethod.Invoke(mServer, PlasticMethods.DeleteAttribute, request, response);
        }

        void IAttributeHandler.DeleteAttributeFromObject(RepId repId, long objectId, long attributeId)
        {
            DeleteAttributeFromObjectMessage request = new DeleteAttributeFromObjectMessage();
            request.RepId = repId;
            request.ObjectId = objectId;
            request.AttributeId = attributeId;

            VoidMessage response = new VoidMessage();

            mInvokeMethod.Invoke(mServer, PlasticMethods.DeleteAttributeFromObject, request, response);
        }

        /// <summary>
        /// Lookup by id; GetAttributeInfoByName uses its own message and method identifier but the
        /// same response type.
        /// </summary>
        AttributeInfo IAttributeHandler.GetAttributeInfo(RepId repId, long attributeId)
        {
            GetAttributeInfoMessage request = new GetAttributeInfoMessage();
            request.RepId = repId;
            request.AttributeId = attributeId;

            AttributeInfoResponseMessage response = new AttributeInfoResponseMessage();

            mInvokeMethod.Invoke(mServer,
                PlasticMethods.GetAttributeInfo,
                request, response);

            return response.AttributeInfo;
        }

        AttributeInfo IAttributeHandler.GetAttributeInfoByName(RepId repId, string attributeName)
        {
            GetAttributeInfoByNameMessage request = new GetAttributeInfoByNameMessage();
            request.RepId = repId;
            request.AttributeName = attributeName;

            AttributeInfoResponseMessage response = new AttributeInfoResponseMessage();

            mInvokeMethod.Invoke(mServer, PlasticMethods.GetAttributeInfoByName, request, response);

            return response.AttributeInfo;
        }

        /// <summary>
        /// Untyped overload: it sends an untyped id list and returns the response list as an IList.
        /// </summary>
        IList IAttributeHandler.GetAttributeRealizationForObjects(RepId repId, IList objIds)
        {
            GetAttributeRealizationForObjectsMessage request = new GetAttributeRealizationForObjectsMessage();
            request.RepId = repId;
            request.ObjectIds = objIds;

            AttributeRealizationInfoListResponseMessage response = new AttributeRealizationInfoListResponseMessage();

            mInvokeMethod.Invoke(mServer, PlasticMethods.GetAttributeRealizationForObjects, request, response);

            return response.AttrRealizationList;
        }

        /// <summary>
        /// Typed overload: it adds an attribute name and uses a separate method identifier, but
        /// reads the same response message type as the untyped one.
        /// </summary>
        IList<AttributeRealizationInfo> IAttributeHandler.GetAttributeRealizationForObjects(RepId repId, string attribute, IList<long> objIds)
        {
            GetAttributeRealizationForObjectsByAttNameMessage request = new GetAttributeRealizationForObjectsByAttNameMessage();
            request.RepId = repId;
            request.Attribute = attribute;
            request.ObjectIds = objIds;

            AttributeRealizationInfoListResponseMessage response = new AttributeRealizationInfoListResponseMessage();

            mInvokeMethod.Invoke(mServer, PlasticMethods.GetAttributeRealizationForObjectsByAttName, request, response);

            return response.AttrRealizationList;
        }

        /// <summary>
        /// Returns the value list from the response message as an untyped IList.
        /// </summary>
        IList IAttributeHandler.GetValuesForAttribute(RepId repId, string attributeName)
        {
            GetValuesForAttributeMessage request = new GetValuesForAttributeMessage();
            request.RepId = repId;
            request.AttributeName = attributeName;

            ValuesForAttributeResponseMessage response = new ValuesForAttributeResponseMessage();

            mInvokeMethod.Invoke(mServer, PlasticMethods.GetValuesForAttribute, request, response);

            return response.AttributeValues;
        }

        void IAttributeHandler.RenameAttribute(RepId repId, long attributeId, string newName)
        {
            RenameAttributeMessage request = new RenameAttributeMessage();
            request.RepId = repId;
            request.AttributeId = attributeId;
            request.NewName = newName;

            VoidMessage response = new VoidMessage();

            mInvokeMethod.Invoke(mServer, PlasticMethods.RenameAttribute, request, response);
        }
        #endregion


        /// <summary>
        /// Hands out the same invoker used for every call above.
        /// </summary>
        IInvokeMethod IPlasticProtocolProxy.GetInvokeMethod()
        {
            return mInvokeMethod;
        }


        PlasticServer mServer;
        IInvokeMethod mInvokeMethod;
    }
}
