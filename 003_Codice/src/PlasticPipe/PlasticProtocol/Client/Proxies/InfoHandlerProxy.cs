/*
 * Turns each IInfoHandler call into one request to mServer through the shared IInvokeMethod. Every
 * method builds a fresh request message, or a VoidMessage when there are no arguments. It also
 * builds a fresh response message, or a VoidMessage when nothing is returned. It then calls Invoke
 * with the matching PlasticMethods value and returns the one field of the response. Nothing is
 * cached between calls, so each query goes to the server again.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Interfaces;

using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.PlasticProtocol.Client.Proxies
{
    /// <summary>
    /// Client-side IInfoHandler: each call is one remote call on mServer, with the request and
    /// response messages that InfoHandlerStub reads and writes.
    /// </summary>
    public class InfoHandlerProxy :
        IInfoHandler,
        IPlasticProtocolProxy
    {
        public InfoHandlerProxy(PlasticServer server, IInvokeMethod invokeMethod)
        {
            mServer = server;
            mInvokeMethod = invokeMethod;
        }

        /// <summary>
        /// The instance id comes back typed as object, passed on from
        /// ServerInstanceIdResponseMessage.InstanceId without a cast.
        /// </summary>
        object IInfoHandler.GetServerInstanceId()
        {
            ServerInstanceIdResponseMessage response = new ServerInstanceIdResponseMessage();
            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetServerInstanceId, new VoidMessage(), response);
            return response.InstanceId;
        }

        /// <summary>
        /// Returns the raw Int64 that the response carries; any conversion to a DateTime is left to
        /// the caller.
        /// </summary>
        long IInfoHandler.GetUtcTimestamp()
        {
            Int64ResponseMessage response = new Int64ResponseMessage();
            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetUtcTimestamp, new VoidMessage(), response);
            return response.Response;
        }

        /// <summary>
        /// Only the packet size is sent, as given and with no conversion to bytes here; the
        /// DataPacket comes back in the response.
        /// </summary>
        DataPacket IInfoHandler.NetworkBenchmarkDownload(int packetSizeInMBytes)
        {
            Int32Message message = new Int32Message();
            message.Int32 = packetSizeInMBytes;

            DataPacketMessage response = new DataPacketMessage();
            mInvokeMethod.Invoke(
                mServer, PlasticMethods.NetworkBenchmarkDownload, message, response);
            return response.DataPacket;
        }

        /// <summary>
        /// The mirror of NetworkBenchmarkDownload: the packet travels in the request, and the
        /// response is a VoidMessage.
        /// </summary>
        void IInfoHandler.NetworkBenchmarkUpload(DataPacket dataPacket)
        {
            DataPacketMessage message = new DataPacketMessage();
            message.DataPacket = dataPacket;

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.NetworkBenchmarckUpload, message, new VoidMessage());
        }

        /// <summary>
        /// Takes no arguments, so the request is a VoidMessage and the result is
        /// LicenseDataResponseMessage.LicenseData.
        /// </summary>
        LicenseData IInfoHandler.GetLicenseData()
        {
            LicenseDataResponseMessage response = new LicenseDataResponseMessage();
            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetLiceseData, new VoidMessage(), response);
            return response.LicenseData;
        }

        /// <summary>
        /// The license bytes go as one array, and nothing is read back.
        /// </summary>
        void IInfoHandler.UpdateLicense(byte[] licenseData)
        {
            UpdateLicenseMessage message = new UpdateLicenseMessage();
            message.LicenseData = licenseData;

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.UpdateLicense, message, new VoidMessage());
        }

        /// <summary>
        /// Same message as ForwardHandlerProxy's SetServerEncryption, sent under
        /// SetServerEncryption rather than FwdSetServerEncryption.
        /// </summary>
        void IInfoHandler.SetServerEncryption(
            string server, EnumCompressionType encryption, string password)
        {
            SetServerEncryptionMessage message = new SetServerEncryptionMessage();
            message.Server = server;
            message.Encryption = encryption;
            message.Password = password;

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.SetServerEncryption, message, new VoidMessage());
        }

        void IInfoHandler.InstallServerCertificate(PlasticCertInfo cert, bool addToStore)
        {
            InstallServerCertificateMessage message = new InstallServerCertificateMessage();
            message.CertificateInfo = cert;
            message.AddToStore = addToStore;

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.InstallServerCertificate, message, new VoidMessage());
        }

        /// <summary>
        /// StringMessage serves both ways: the command goes in Str of the request, and the output
        /// is read from Str of a second instance.
        /// </summary>
        string IInfoHandler.ExecuteAdminCommand(string command)
        {
            StringMessage message = new StringMessage();
            message.Str = command;

            StringMessage response = new StringMessage();
            mInvokeMethod.Invoke(
                mServer, PlasticMethods.ExecuteAdminCommand, message, response);
            return response.Str;
        }

        WebadminAddress IInfoHandler.GetWebadminPortAndProtocol()
        {
            WebadminAddressMessage response = new WebadminAddressMessage();
            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetWebadminPortAndProtocol, new VoidMessage(), response);
            return response.WebadminAddress;
        }

        /// <summary>
        /// Takes no arguments, so the request is a VoidMessage; the text returned is response.Str
        /// as received.
        /// </summary>
        string IInfoHandler.GetCustomClientMessage()
        {
            StringMessage response = new StringMessage();
            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetCustomClientMessage, new VoidMessage(), response);
            return response.Str;
        }

        /// <summary>
        /// Returns the same invoker given to the constructor.
        /// </summary>
        IInvokeMethod IPlasticProtocolProxy.GetInvokeMethod()
        {
            return mInvokeMethod;
        }

        readonly PlasticServer mServer;
        readonly IInvokeMethod mInvokeMethod;
    }
}
