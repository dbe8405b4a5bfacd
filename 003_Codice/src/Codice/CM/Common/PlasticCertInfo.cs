/*
 * Describes a certificate through display strings. It adds flags for whether the user must confirm
 * the certificate or the host.
 */
using System;

namespace Codice.CM.Common
{
    [Serializable]
    public class PlasticCertInfo
    {
        public string Subject;
        public string Issuer;
        public string Format;
        public string ExpirationDateString;
        public string KeyAlgorithm;
        public string CertHashString;

        public string CalculatedMd5;
        public bool bAlreadyInstalledOnServer;

        //autocert support
        public string Hostname;
        public string CertHostname;
        public bool NeedsUserCertValidation;
        public bool NeedsUserHostValidation;
    }
}
