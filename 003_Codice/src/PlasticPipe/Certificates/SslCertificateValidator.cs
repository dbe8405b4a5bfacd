/*
 * Validates TLS certificates for one host name through CertificateValidation, which has the
 * RemoteCertificateValidationCallback signature. A certificate with no policy errors passes at
 * once. Otherwise the certificate and the host name are judged separately: the certificate through
 * SslChannelValidationResultChecker and CertificateValidator.IsValid, the host name through
 * CertificateHostValidator. When either fails, the callback returns false and keeps a
 * PlasticCertInfo snapshot for GetNotValidatedCertInfo to hand back, with flags saying which part
 * needs the user's approval.
 */
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

using Codice.CM.Common;

namespace PlasticPipe.Certificates
{
    internal class SslCertificateValidator
    {
        internal SslCertificateValidator(string hostName)
        {
            mHostName = hostName;
        }

        internal bool CertificateValidation(
            object sender,
            X509Certificate certificate,
            X509Chain chain,
            SslPolicyErrors sslPolicyErrors)
        {
            try
            {
                if (SslChannelValidationResultChecker.IsAccepted(sslPolicyErrors))
                {
                    ValidatorLogger.LogValidCertificateInfo(
                        mHostName, certificate, chain, sslPolicyErrors);
                    return true;
                }

                // Both checks run before their results are combined, so the snapshot below can
                // flag each failing part on its own. For example, a name mismatch alone gives
                // NeedsUserHostValidation true and NeedsUserCertValidation false.
                bool bIsValidCertificate = IsValidCertificate(certificate, chain, sslPolicyErrors);
                string sCertHostName = CertificateHostValidator.GetCertificateHostName(certificate);

                bool bIsValidCertificateHostName = IsValidCertificateHostName(
                    sslPolicyErrors, mHostName, sCertHostName);

                if (bIsValidCertificate && bIsValidCertificateHostName)
                {
                    ValidatorLogger.LogAcceptedCertificate(
                        mHostName, certificate, chain, sslPolicyErrors);
                    return true;
                }

                ValidatorLogger.LogInvalidCertificateError(
                    mHostName, certificate, chain, sslPolicyErrors);

                // The snapshot is written only on rejection; a later successful call leaves an
                // earlier snapshot in place.
                mNotValidatedCertificate = CertificateValidator.FromCert(certificate);

                mNotValidatedCertificate.NeedsUserCertValidation = !bIsValidCertificate;
                mNotValidatedCertificate.NeedsUserHostValidation = !bIsValidCertificateHostName;
                mNotValidatedCertificate.Hostname = mHostName;
                mNotValidatedCertificate.CertHostname = sCertHostName;

                return false;
            }
            catch (System.Exception ex)
            {
                // The error is logged with the full connection context and then rethrown
                // unchanged.
                ValidatorLogger.LogValidationCertificateError(
                    mHostName, certificate, chain, sslPolicyErrors, ex);
                throw;
            }
        }

        internal PlasticCertInfo GetNotValidatedCertInfo()
        {
            return mNotValidatedCertificate;
        }

        /// <summary>
        /// A name mismatch flag is not final: the host may still pass through the accepted aliases
        /// check in CertificateHostValidator.
        /// </summary>
        static bool IsValidCertificateHostName(
            SslPolicyErrors sslPolicyErrors, string hostName, string certHostName)
        {
            if (SslChannelValidationResultChecker.IsValidHostName(sslPolicyErrors))
                return true;

            return CertificateHostValidator.IsValidCertificateHost(hostName, certHostName);
        }

        /// <summary>
        /// Skips CertificateValidator.IsValid, and the user prompt it may show, when the policy
        /// errors already show a valid certificate. It rejects outright when the chain holds a
        /// status outside the allowed set.
        /// </summary>
        static bool IsValidCertificate(
            X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            if (SslChannelValidationResultChecker.IsValidCertificate(sslPolicyErrors))
                return true;

            if (!SslChannelValidationResultChecker.IsCertificateValidationAllowed(
                    sslPolicyErrors, chain))
            {
                return false;
            }

            return CertificateValidator.IsValid(certificate);
        }

        string mHostName;
        PlasticCertInfo mNotValidatedCertificate;
    }
}
