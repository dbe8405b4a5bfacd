/*
 * Decisions for a connection's certificate checks: a new or changed server certificate gets a
 * CertOperationResult, and a hostname mismatch gets a yes or no.
 */
using Codice.CM.Common;

namespace PlasticPipe.Certificates
{
    public interface IChannelCertificateUI
    {
        CertOperationResult AcceptNewServerCertificate(PlasticCertInfo serverCertificate);

        CertOperationResult AcceptChangedServerCertificate(PlasticCertInfo serverCertificate);

        bool AcceptInvalidHostname(string certHostname, string serverHostname);
    }
}
