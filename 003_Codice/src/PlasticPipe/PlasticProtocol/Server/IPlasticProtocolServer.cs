/*
 * The lifecycle of a protocol server: start and stop it, update its socket settings, and set its
 * X509 certificate.
 */
using System.Security.Cryptography.X509Certificates;

using PlasticPipe.Server;

namespace PlasticPipe.PlasticProtocol.Server
{
    public interface IPlasticProtocolServer
    {
        void Start();

        void UpdateSocketSettings(SocketSettings socketSettings);

        void Stop();

        void SetCertificate(X509Certificate cert);
    }
}
