/*
 * Records the user's approval of a certificate snapshot. A host that needed approval adds its
 * alias pair, and a certificate that needed approval goes into the accepted list that
 * CertificateValidator.IsValid consults, plus an install request when addToStore is set.
 */
using Codice.CM.Common;

namespace PlasticPipe.Certificates
{
    public static class ServerCertificateInstaller
    {
        public static void InstallServerCertificate(PlasticCertInfo cert, bool addToStore)
        {
            if (cert.NeedsUserHostValidation)
                HostAliasesAcceptedByUser.Add(cert.CertHostname, cert.Hostname);

            if (!cert.NeedsUserCertValidation)
                return;

            CertificatesAcceptedByUser.AddAcceptedPlasticCertInfo(cert);

            if (addToStore)
                CertificatesPendingToBeInstalled.Add(cert);
        }
    }
}
