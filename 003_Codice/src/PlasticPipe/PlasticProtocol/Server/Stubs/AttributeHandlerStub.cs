/*
 * Serves the attribute group of protocol methods on the server. Handles matches methods by the
 * range CreateAttribute to GetValuesForAttribute, and ProcessMessage routes each method to one
 * private handler. Each handler builds the method's request message and deserializes it from the
 * reader, then calls finished.Notify(). It then calls IServerAttributeHandler with the
 * organization id resolved through IGetOrganizationId from CmCallContext.Current, plus the message
 * fields and the context's transaction, user and machine name. The result is wrapped in a response
 * message, or a VoidMessage for calls that return nothing.
 */
using System.Collections;
using System.Collections.Generic;
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Interfaces;
using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.PlasticProtocol.Server.Stubs;

internal class AttributeHandlerStub : IStub
{
	/// <summary>
	/// Built in the constructor from two enum bounds; Handles answers only through this range, not
	/// through the switch in ProcessMessage.
	/// </summary>
	private readonly MethodRange mMethodRange;

	private readonly IServerAttributeHandler mAttributeHandler;

	private readonly IGetOrganizationId mGetOrganizationId;

	internal AttributeHandlerStub(IServerAttributeHandler handler, IGetOrganizationId getOrganizationId)
	{
		mAttributeHandler = handler;
		mGetOrganizationId = getOrganizationId;
		mMethodRange = new MethodRange();
		mMethodRange.Begin = PlasticMethods.CreateAttribute;
		mMethodRange.End = PlasticMethods.GetValuesForAttribute;
	}

	public bool Handles(PlasticMethods method)
	{
		return mMethodRange.Contains(method);
	}

	public INetworkMessage ProcessMessage(PlasticMethods method, PlasticBinaryReader reader, IStubReadFinished finished)
	{
		// Any method without a case here yields null, including one that Handles accepts by range.
		return method switch
		{
			PlasticMethods.CreateAttribute => CreateAttribute(reader, finished), 
			PlasticMethods.DeleteAttribute => DeleteAttribute(reader, finished), 
			PlasticMethods.RenameAttribute => RenameAttribute(reader, finished), 
			PlasticMethods.AddAttributesToObjects => AddAttributesToObjects(reader, finished), 
			PlasticMethods.DeleteAttributeFromObject => DeleteAttributeFromObject(reader, finished), 
			PlasticMethods.GetAttributeInfo => GetAttributeInfo(reader, finished), 
			PlasticMethods.GetAttributeInfoByName => GetAttributeInfoByName(reader, finished), 
			PlasticMethods.GetAttributeRealizationForObjects => GetAttributeRealizationForObjects(reader, finished), 
			PlasticMethods.GetAttributeRealizationForObjectsByAttName => GetAttributeRealizationForObjectsByAttName(reader, finished), 
			PlasticMethods.GetValuesForAttribute => GetValuesForAttribute(reader, finished), 
			_ => null, 
		};
	}

	private INetworkMessage CreateAttribute(PlasticBinaryReader reader, IStubReadFinished finished)
	{
		// Every handler deserializes and then calls Notify before calling the handler, so all
		// reads from reader happen before Notify.
		CreateAttributeMessage createAttributeMessage = new CreateAttributeMessage();
		createAttributeMessage.Deserialize(reader);
		finished.Notify();
		// Create passes the context's author, as AddAttributesToObjects does; the returned
		// AttributeInfo is sent back unchanged.
		AttributeInfo infoResult = mAttributeHandler.CreateAttribute(mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()), createAttributeMessage.RepId, createAttributeMessage.AttributeInfo, CmCallContext.Current.GetAuthor(), CmCallContext.Current.GetCurrentTransaction(), CmCallContext.Current.GetUser(), CmCallContext.Current.GetMachineName());
		AttributeInfoResponseMessage attributeInfoResponseMessage = new AttributeInfoResponseMessage();
		attributeInfoResponseMessage.AttributeInfo = infoResult;
		return attributeInfoResponseMessage;
	}

	private INetworkMessage DeleteAttribute(PlasticBinaryReader reader, IStubReadFinished finished)
	{
		DeleteAttributeMessage deleteAttributeMessage = new DeleteAttributeMessage();
		deleteAttributeMessage.Deserialize(reader);
		finished.Notify();
		// Calls with no result reply with a VoidMessage, so the client still gets a response.
		mAttributeHandler.DeleteAttribute(mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()), deleteAttributeMessage.RepId, deleteAttributeMessage.AttributeId, CmCallContext.Current.GetCurrentTransaction(), CmCallContext.Current.GetUser(), CmCallContext.Current.GetMachineName());
		return new VoidMessage();
	}

	private INetworkMessage RenameAttribute(PlasticBinaryReader reader, IStubReadFinished finished)
	{
		RenameAttributeMessage renameAttributeMessage = new RenameAttributeMessage();
		renameAttributeMessage.Deserialize(reader);
		finished.Notify();
		// The new name is taken from the message and forwarded unchanged; identifying the
		// attribute is left to the handler through RepId and AttributeId.
		mAttributeHandler.RenameAttribute(mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()), renameAttributeMessage.RepId, renameAttributeMessage.AttributeId, renameAttributeMessage.NewName, CmCallContext.Current.GetCurrentTransaction(), CmCallContext.Current.GetUser(), CmCallContext.Current.GetMachineName());
		return new VoidMessage();
	}

	private INetworkMessage AddAttributesToObjects(PlasticBinaryReader reader, IStubReadFinished finished)
	{
		AddAttributesToObjectsMessage addAttributesToObjectsMessage = new AddAttributesToObjectsMessage();
		addAttributesToObjectsMessage.Deserialize(reader);
		finished.Notify();
		// One attribute id, plus the ObjectIds and AttributeValues lists from the message, is
		// forwarded unchanged; the author is attached as in CreateAttribute.
		mAttributeHandler.AddAttributesToObjects(mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()), addAttributesToObjectsMessage.RepId, addAttributesToObjectsMessage.AttributeId, addAttributesToObjectsMessage.ObjectIds, addAttributesToObjectsMessage.AttributeValues, CmCallContext.Current.GetAuthor(), CmCallContext.Current.GetCurrentTransaction(), CmCallContext.Current.GetUser(), CmCallContext.Current.GetMachineName());
		return new VoidMessage();
	}

	private INetworkMessage DeleteAttributeFromObject(PlasticBinaryReader reader, IStubReadFinished finished)
	{
		DeleteAttributeFromObjectMessage deleteAttributeFromObjectMessage = new DeleteAttributeFromObjectMessage();
		deleteAttributeFromObjectMessage.Deserialize(reader);
		finished.Notify();
		// The object id is passed before the attribute id in this call.
		mAttributeHandler.DeleteAttributeFromObject(mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()), deleteAttributeFromObjectMessage.RepId, deleteAttributeFromObjectMessage.ObjectId, deleteAttributeFromObjectMessage.AttributeId, CmCallContext.Current.GetCurrentTransaction(), CmCallContext.Current.GetUser(), CmCallContext.Current.GetMachineName());
		return new VoidMessage();
	}

	private INetworkMessage GetAttributeInfo(PlasticBinaryReader reader, IStubReadFinished finished)
	{
		GetAttributeInfoMessage getAttributeInfoMessage = new GetAttributeInfoMessage();
		getAttributeInfoMessage.Deserialize(reader);
		finished.Notify();
		// Looks the attribute up by id; GetAttributeInfoByName below looks it up by name and
		// returns the same response type.
		AttributeInfo infoResult = mAttributeHandler.GetAttributeInfo(mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()), getAttributeInfoMessage.RepId, getAttributeInfoMessage.AttributeId, CmCallContext.Current.GetCurrentTransaction(), CmCallContext.Current.GetUser(), CmCallContext.Current.GetMachineName());
		AttributeInfoResponseMessage attributeInfoResponseMessage = new AttributeInfoResponseMessage();
		attributeInfoResponseMessage.AttributeInfo = infoResult;
		return attributeInfoResponseMessage;
	}

	private INetworkMessage GetAttributeInfoByName(PlasticBinaryReader reader, IStubReadFinished finished)
	{
		GetAttributeInfoByNameMessage getAttributeInfoByNameMessage = new GetAttributeInfoByNameMessage();
		getAttributeInfoByNameMessage.Deserialize(reader);
		finished.Notify();
		AttributeInfo infoResult = mAttributeHandler.GetAttributeInfoByName(mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()), getAttributeInfoByNameMessage.RepId, getAttributeInfoByNameMessage.AttributeName, CmCallContext.Current.GetCurrentTransaction(), CmCallContext.Current.GetUser(), CmCallContext.Current.GetMachineName());
		AttributeInfoResponseMessage attributeInfoResponseMessage = new AttributeInfoResponseMessage();
		attributeInfoResponseMessage.AttributeInfo = infoResult;
		return attributeInfoResponseMessage;
	}

	private INetworkMessage GetAttributeRealizationForObjects(PlasticBinaryReader reader, IStubReadFinished finished)
	{
		GetAttributeRealizationForObjectsMessage getAttributeRealizationForObjectsMessage = new GetAttributeRealizationForObjectsMessage();
		getAttributeRealizationForObjectsMessage.Deserialize(reader);
		finished.Notify();
		IList result = mAttributeHandler.GetAttributeRealizationForObjects(mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()), getAttributeRealizationForObjectsMessage.RepId, getAttributeRealizationForObjectsMessage.ObjectIds, CmCallContext.Current.GetCurrentTransaction(), CmCallContext.Current.GetUser(), CmCallContext.Current.GetMachineName());
		AttributeRealizationInfoListResponseMessage attributeRealizationInfoListResponseMessage = new AttributeRealizationInfoListResponseMessage();
		// The direct cast requires the handler's untyped IList to be a
		// List<AttributeRealizationInfo> at run time; any other list type throws
		// InvalidCastException here.
		attributeRealizationInfoListResponseMessage.AttrRealizationList = (List<AttributeRealizationInfo>)result;
		return attributeRealizationInfoListResponseMessage;
	}

	private INetworkMessage GetAttributeRealizationForObjectsByAttName(PlasticBinaryReader reader, IStubReadFinished finished)
	{
		GetAttributeRealizationForObjectsByAttNameMessage getAttributeRealizationForObjectsByAttNameMessage = new GetAttributeRealizationForObjectsByAttNameMessage();
		getAttributeRealizationForObjectsByAttNameMessage.Deserialize(reader);
		finished.Notify();
		// Calls the handler overload that also takes the attribute from the message and returns a
		// typed IList.
		IList<AttributeRealizationInfo> attributeRealizationForObjects = mAttributeHandler.GetAttributeRealizationForObjects(mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()), getAttributeRealizationForObjectsByAttNameMessage.RepId, getAttributeRealizationForObjectsByAttNameMessage.Attribute, getAttributeRealizationForObjectsByAttNameMessage.ObjectIds, CmCallContext.Current.GetCurrentTransaction(), CmCallContext.Current.GetUser(), CmCallContext.Current.GetMachineName());
		AttributeRealizationInfoListResponseMessage attributeRealizationInfoListResponseMessage = new AttributeRealizationInfoListResponseMessage();
		// With the as conversion, any list type other than List<AttributeRealizationInfo> reaches
		// the response as null instead of throwing.
		attributeRealizationInfoListResponseMessage.AttrRealizationList = attributeRealizationForObjects as List<AttributeRealizationInfo>;
		return attributeRealizationInfoListResponseMessage;
	}

	private INetworkMessage GetValuesForAttribute(PlasticBinaryReader reader, IStubReadFinished finished)
	{
		GetValuesForAttributeMessage getValuesForAttributeMessage = new GetValuesForAttributeMessage();
		getValuesForAttributeMessage.Deserialize(reader);
		finished.Notify();
		// The untyped list of values goes into the response without conversion.
		IList result = mAttributeHandler.GetValuesForAttribute(mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()), getValuesForAttributeMessage.RepId, getValuesForAttributeMessage.AttributeName, CmCallContext.Current.GetCurrentTransaction(), CmCallContext.Current.GetUser(), CmCallContext.Current.GetMachineName());
		ValuesForAttributeResponseMessage valuesForAttributeResponseMessage = new ValuesForAttributeResponseMessage();
		valuesForAttributeResponseMessage.AttributeValues = result;
		return valuesForAttributeResponseMessage;
	}
}
