/*
 * Gets an X509Certificate2 view of a certificate. An instance that already is one is returned as
 * it is; otherwise a new X509Certificate2 is built from it, and any exception during that
 * construction gives false with a null result.
 */
using System.Security.Cryptography.X509Certificates;

namespace PlasticPipe.Certificates
{
    internal static class CertificateVersionConverter
    {
        internal static bool TryToConvertToVersion2(
            X509Certificate certificate, out X509Certificate2 cert_v2)
        {
            if (certificate as X509Certificate2 != null)
            {
                cert_v2 = certificate as X509Certificate2;
                return true;
            }

            try
            {
                cert_v2 = new X509Certificate2(certificate);
                return true;
            }
            catch
            {
                cert_v2 = null;
                return false;
            }
        }
    }
}
