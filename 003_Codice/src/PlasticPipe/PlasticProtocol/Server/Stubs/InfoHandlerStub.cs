/*
 * Serves requests for server information and administration by passing them to an
 * IServerInfoHandler, and turns each result into a reply message. The requests cover license data,
 * the instance id, a UTC timestamp, certificates, encryption, network benchmarks, admin commands,
 * the webadmin address and a custom client message. Handles checks a method code against the range
 * from GetServerInstanceId to GetCustomClientMessage, and ProcessMessage switches on the code to
 * one private method per request. Each method deserializes its request and calls finished.Notify.
 * It then calls the handler with the caller's organization id, user and machine name taken from
 * CmCallContext.Current, along with any request fields. Before every handler call, the
 * IGetOrganizationId given to the constructor turns the organization from the call context into an
 * id.
 */
using System;
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.PlasticProtocol.Server.Stubs
{
    internal class InfoHandlerStub : IStub
    {
        /// <summary>
        /// Unlike the forward stub, this stub also needs an IGetOrganizationId. Every handler call
        /// here is given the caller's organization id rather than the raw organization value.
        /// </summary>
        internal InfoHandlerStub(
            Codice.CM.Interfaces.IServerInfoHandler handler, IGetOrganizationId getOrganizationId)
        {
            mInfoHandler = handler;
            mGetOrganizationId = getOrganizationId;
            mMethodRange = new MethodRange();
            mMethodRange.Begin = PlasticMethods.GetServerInstanceId;
            mMethodRange.End = PlasticMethods.GetCustomClientMessage;
        }

        public bool Handles(PlasticMethods method)
        {
            return mMethodRange.Contains(method);
        }

        /// <summary>
        /// Any code without a case returns null instead of a reply message. Each listed case is
        /// handed to a private method that reads its own request type from the reader.
        /// </summary>
        public INetworkMessage ProcessMessage(
            PlasticMethods method,
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            switch(method)   
            {
                case PlasticMethods.GetLiceseData:
                    return GetLicenseData(reader, finished);

                case PlasticMethods.GetServerInstanceId:
                    return GetServerInstanceId(reader, finished);

                case PlasticMethods.GetUtcTimestamp:
                    return GetUtcTimestamp(reader, finished);

                case PlasticMethods.InstallServerCertificate:
                    return InstallServerCertificate(reader, finished);

                case PlasticMethods.NetworkBenchmarckUpload:
                    return NetworkBenchmarkUpload(reader, finished);

                case PlasticMethods.NetworkBenchmarkDownload:
                    return NetworkBenchmarkDownload(reader, finished);

                case PlasticMethods.SetServerEncryption:
                    return SetServerEncryption(reader, finished);

                case PlasticMethods.UpdateLicense:
                    return UpdateLicense(reader, finished);

                case PlasticMethods.ExecuteAdminCommand:
                    return ExecuteAdminCommand(reader, finished);

                case PlasticMethods.GetWebadminPortAndProtocol:
                    return GetWebadminPortAndProtocol(reader, finished);

                case PlasticMethods.GetCustomClientMessage:
                    return GetCustomClientMessage(reader, finished);

                default:
                    return null;
            }
        }

        /// <summary>
        /// This request carries no fields of its own. All inputs to the handler come from
        /// CmCallContext.Current, which is read only after Notify has been called.
        /// </summary>
        INetworkMessage GetLicenseData(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            VoidMessage recvMsg = new VoidMessage();
            recvMsg.Deserialize(reader);

            finished.Notify();

            LicenseData licenseData = mInfoHandler.GetLicenseData(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            LicenseDataResponseMessage replyMsg = new LicenseDataResponseMessage();
            replyMsg.LicenseData = licenseData;
            return replyMsg;
        }

        /// <summary>
        /// Same shape as GetLicenseData. The instance id comes back as a plain object and is placed
        /// in the reply without any conversion.
        /// </summary>
        INetworkMessage GetServerInstanceId(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            VoidMessage recvMsg = new VoidMessage();
            recvMsg.Deserialize(reader);

            finished.Notify();

            object instanceId = mInfoHandler.GetServerInstanceId(
                 mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                 CmCallContext.Current.GetUser(),
                 CmCallContext.Current.GetMachineName());

            ServerInstanceIdResponseMessage replyMsg = new ServerInstanceIdResponseMessage();
            replyMsg.InstanceId = instanceId;
            return replyMsg;
        }

        /// <summary>
        /// The handler's long value is returned unchanged in an Int64ResponseMessage.
        /// </summary>
        INetworkMessage GetUtcTimestamp(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            VoidMessage recvMsg = new VoidMessage();
            recvMsg.Deserialize(reader);

            finished.Notify();

            long timestamp = mInfoHandler.GetUtcTimestamp(
                    mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                    CmCallContext.Current.GetUser(),
                    CmCallContext.Current.GetMachineName());

            Int64ResponseMessage replyMsg = new Int64ResponseMessage();
            replyMsg.Response = timestamp;
            return replyMsg;
        }

        /// <summary>
        /// Passes the certificate info and AddToStore flag from the request, between the
        /// organization id and the caller's user and machine name.
        /// </summary>
        INetworkMessage InstallServerCertificate(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            InstallServerCertificateMessage recvMsg = new InstallServerCertificateMessage();
            recvMsg.Deserialize(reader);

            finished.Notify();

            mInfoHandler.InstallServerCertificate(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                recvMsg.CertificateInfo, recvMsg.AddToStore,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return new VoidMessage();
        }

        /// <summary>
        /// The Int32 from the request is the only request value given to the handler. The
        /// DataPacket the handler returns is sent back in the reply, and no buffer is released in
        /// this method.
        /// </summary>
        INetworkMessage NetworkBenchmarkDownload(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            Int32Message recvMsg = new Int32Message();
            recvMsg.Deserialize(reader);

            finished.Notify();

            DataPacket packet = mInfoHandler.NetworkBenchmarkDownload(
                    mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                    recvMsg.Int32,
                    CmCallContext.Current.GetUser(),
                    CmCallContext.Current.GetMachineName());

            DataPacketMessage replyMsg = new DataPacketMessage();
            replyMsg.DataPacket = packet;
            return replyMsg;
        }

        /// <summary>
        /// Deserialize sits inside the try, so the finally block releases the DataPacket buffer
        /// whenever one was assigned, even if reading, Notify or the handler throws. The null check
        /// covers a failure that happens before DataPacket was set.
        /// </summary>
        INetworkMessage NetworkBenchmarkUpload(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            DataPacketMessage recvMsg = new DataPacketMessage();

            try
            {
                recvMsg.Deserialize(reader);

                finished.Notify();

                mInfoHandler.NetworkBenchmarkUpload(
                        mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                        recvMsg.DataPacket,
                        CmCallContext.Current.GetUser(),
                        CmCallContext.Current.GetMachineName());

                return new VoidMessage();
            }
            finally
            {
                if (recvMsg.DataPacket != null)
                    recvMsg.DataPacket.ReleaseBuffer();
            }
        }

        /// <summary>
        /// Server, Encryption and Password from the request are passed through unchanged, together
        /// with the caller identity from the call context.
        /// </summary>
        INetworkMessage SetServerEncryption(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            SetServerEncryptionMessage recvMsg = new SetServerEncryptionMessage();
            recvMsg.Deserialize(reader);

            finished.Notify();

            mInfoHandler.SetServerEncryption(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()), 
                recvMsg.Server, recvMsg.Encryption, recvMsg.Password,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return new VoidMessage();
        }

        /// <summary>
        /// The license data from the request goes to the handler unchanged, and an empty
        /// VoidMessage confirms that the handler returned.
        /// </summary>
        INetworkMessage UpdateLicense(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            UpdateLicenseMessage recvMsg = new UpdateLicenseMessage();
            recvMsg.Deserialize(reader);

            finished.Notify();

            mInfoHandler.UpdateLicense(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                recvMsg.LicenseData,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return new VoidMessage();
        }

        /// <summary>
        /// The command text in the request's StringMessage goes to the handler, and its string
        /// result comes back in a new StringMessage. A null result is passed into the reply as it
        /// is.
        /// </summary>
        INetworkMessage ExecuteAdminCommand(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            StringMessage recvMsg = new StringMessage();
            recvMsg.Deserialize(reader);

            finished.Notify();

            string response = mInfoHandler.ExecuteAdminCommand(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                recvMsg.Str,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            StringMessage replyMsg = new StringMessage();
            replyMsg.Str = response;
            return replyMsg;
        }

        /// <summary>
        /// The handler's result is assigned straight into WebadminAddressMessage.WebadminAddress,
        /// with no checks or conversion here.
        /// </summary>
        INetworkMessage GetWebadminPortAndProtocol(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            VoidMessage recvMsg = new VoidMessage();
            recvMsg.Deserialize(reader);

            finished.Notify();

            WebadminAddressMessage replyMsg = new WebadminAddressMessage();
            replyMsg.WebadminAddress = mInfoHandler.GetWebadminPortAndProtocol(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return replyMsg;
        }

        /// <summary>
        /// Like GetWebadminPortAndProtocol, this reads no request fields and returns the handler's
        /// string directly in a StringMessage.
        /// </summary>
        INetworkMessage GetCustomClientMessage(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            VoidMessage recvMsg = new VoidMessage();
            recvMsg.Deserialize(reader);

            finished.Notify();

            StringMessage replyMsg = new StringMessage();
            replyMsg.Str = mInfoHandler.GetCustomClientMessage(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return replyMsg;
        }

        /// <summary>
        /// Assigned only in the constructor. Unlike the forward stub, these fields are not
        /// readonly, although no method here reassigns them.
        /// </summary>
        MethodRange mMethodRange;
        Codice.CM.Interfaces.IServerInfoHandler mInfoHandler;
        IGetOrganizationId mGetOrganizationId;
    }
}
