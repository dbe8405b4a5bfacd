// STAND-IN: the certificate of the stand-in repository server's ssl port: a self-signed one made
// at each start for the name "localhost", so clients meet a certificate they have not trusted yet.
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Stubs.RepositoryServer
{
    static class SelfSignedCertificate
    {
        internal static X509Certificate2 Make()
        {
            using (RSA key = RSA.Create(2048))
            {
                CertificateRequest request = new CertificateRequest(
                    "CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

                using (X509Certificate2 certificate = request.CreateSelfSigned(
                    DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1)))
                {
                    // Through PKCS#12, so that the private key is usable by the server's SslStream.
                    return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
                }
            }
        }
    }
}
