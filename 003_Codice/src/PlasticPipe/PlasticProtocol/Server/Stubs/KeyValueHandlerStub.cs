/*
 * Serves the key-value protocol methods on the server side by turning each incoming request into a
 * call on an IKeyValueHandler. Handles reports whether a method code falls in the range set up
 * from GetKeyValues to GetKeyValuesWithData, and ProcessMessage picks a private method by that
 * code. Every private method deserializes its request, calls finished.Notify once the request is
 * read, invokes the matching handler method and wraps the result in a response message. Requests
 * that carry a DataPacket have its buffer released after the handler call, whether the call
 * returns or throws.
 */
using System;

using Codice.Accelerator.Common;
using Codice.Accelerator.Interfaces;
using Codice.CM.Common.Serialization;

using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.PlasticProtocol.Server.Stubs
{
    /// <summary>
    /// Turns wire messages into IKeyValueHandler calls; its only state is the handler and the
    /// method range, both set in the constructor.
    /// </summary>
    internal class KeyValueHandlerStub : IStub
    {
        internal KeyValueHandlerStub(IKeyValueHandler handler)
        {
            mKeyValueHandler = handler;

            // The range is bounded by GetKeyValues and GetKeyValuesWithData; any code Contains
            // accepts that has no case in ProcessMessage gets null back.
            mMethodRange = new MethodRange()
            {
                Begin = PlasticMethods.GetKeyValues,
                End = PlasticMethods.GetKeyValuesWithData
            };
        }

        public bool Handles(PlasticMethods method)
        {
            return mMethodRange.Contains(method);
        }

        public INetworkMessage ProcessMessage(
            PlasticMethods method,
            PlasticBinaryReader reader, 
            IStubReadFinished finished)
        {
            switch(method)
            {
                case PlasticMethods.GetKeyValues:
                    return GetKeyValues(reader, finished);

                case PlasticMethods.GetValuesData:
                    return GetValuesData(reader, finished);

                case PlasticMethods.GetNewValueIds:
                    return GetNewValueIds(reader, finished);

                case PlasticMethods.SetValuesData:
                    return SetValuesData(reader, finished);

                case PlasticMethods.SetKeyValues:
                    return SetKeyValues(reader, finished);

                case PlasticMethods.DeleteKeys:
                    return DeleteKeys(reader, finished);

                case PlasticMethods.SetKeyValuesWithData:
                    return SetKeyValuesWithData(reader, finished);

                case PlasticMethods.GetKeyValuesWithData:
                    return GetKeyValuesWithData(reader, finished);
            }

            // Reached only for a method without a case above; the caller gets null instead of a
            // response message.
            return null;
        }

        INetworkMessage GetKeyValues(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            GetKeyValuesMessage request = new GetKeyValuesMessage();
            request.Deserialize(reader);

            // Notify comes after the whole request has been read and before the handler runs, so
            // this method does not touch reader after Notify.
            finished.Notify();

            System.Collections.Generic.List<ValueInfo> keyValues =
                mKeyValueHandler.GetKeyValues(
                    request.Organization, request.NamespaceName, 
                    request.Keys, request.User);

            // The handler's list is sent back unchanged, and any null entries in it are encoded as
            // zero ids.
            return new ValueInfoListResponseMessage()
            {
                Values = keyValues
            };
        }

        INetworkMessage GetValuesData(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            GetValuesDataMessage request = new GetValuesDataMessage();
            request.Deserialize(reader);

            finished.Notify();

            Codice.CM.Common.Serialization.DataPacket packet = mKeyValueHandler.GetValuesData(
                request.Organization, request.NamespaceName, request.Ids, request.Segments, request.User);

            // The handler's packet goes straight into a DataPacketMessage; this method does not
            // release it.
            return new DataPacketMessage()
            {
                DataPacket = packet
            };
        }

        INetworkMessage GetNewValueIds(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            GetNewValueIdsMessage request = new GetNewValueIdsMessage();
            request.Deserialize(reader);

            finished.Notify();

            // request.Count is passed through unchanged, and the returned ids become the
            // response's Values.
            System.Collections.Generic.List<uint> ids = 
                mKeyValueHandler.GetNewValueIds(
                    request.Organization, request.NamespaceName, request.Count, request.User);

            return new GetNewValueIdsResponseMessage()
            {
                Values = ids
            };
        }

        INetworkMessage SetValuesData(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            SetValuesDataMessage request = new SetValuesDataMessage();
            request.Deserialize(reader);

            finished.Notify();

            // The finally releases the received packet buffer once the handler returns or throws,
            // so the handler must not keep using the packet after the call.
            try
            {
                mKeyValueHandler.SetValuesData(
                    request.Organization, request.NamespaceName, request.Packet, request.User);

                return new VoidMessage();
            }
            finally
            {
                if (request.Packet != null)
                    request.Packet.ReleaseBuffer();
            }
        }

        INetworkMessage SetKeyValues(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            SetKeyValuesMessage request = new SetKeyValuesMessage();
            request.Deserialize(reader);

            finished.Notify();

            // Keys and Values reach the handler as the two separate lists the message decoded.
            mKeyValueHandler.SetKeyValues(
                request.Organization, request.NamespaceName,
                request.Keys, request.Values, request.User);

            return new VoidMessage();
        }

        INetworkMessage DeleteKeys(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            DeleteKeysMessage request = new DeleteKeysMessage();
            request.Deserialize(reader);

            finished.Notify();

            mKeyValueHandler.DeleteKeys(
                request.Organization, request.NamespaceName, 
                request.Keys, request.User);

            return new VoidMessage();
        }
        
        INetworkMessage SetKeyValuesWithData(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            SetKeyValuesWithDataMessage request = new SetKeyValuesWithDataMessage();
            request.Deserialize(reader);

            finished.Notify();

            // As in SetValuesData, the request packet is released after the handler call, even
            // when the call throws.
            try
            {
                mKeyValueHandler.SetKeyValuesWithData(
                    request.Organization, request.NamespaceName,
                    request.Keys, request.Sizes, request.Hashes,
                    request.Packet, request.User);

                return new VoidMessage();
            }
            finally
            {
                if (request.Packet != null)
                    request.Packet.ReleaseBuffer();
            }
        }

        INetworkMessage GetKeyValuesWithData(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            GetKeyValuesWithDataMessage request = new GetKeyValuesWithDataMessage();
            request.Deserialize(reader);

            finished.Notify();

            ValuesInfosWithData valuesInfosWithData =
                mKeyValueHandler.GetKeyValuesWithData(
                    request.Organization, request.NamespaceName,
                    request.Keys, request.User);

            // The response takes over the handler's packet, and
            // GetKeyValuesWithDataResponseMessage releases that buffer when it is serialized.
            return new GetKeyValuesWithDataResponseMessage()
            {
                Values = valuesInfosWithData.Values,
                Packet = valuesInfosWithData.Packet
            };
        }

        /// <summary>
        /// Set once in the constructor and shared by every request this stub handles.
        /// </summary>
        readonly IKeyValueHandler mKeyValueHandler;
        readonly MethodRange mMethodRange;
    }
}
