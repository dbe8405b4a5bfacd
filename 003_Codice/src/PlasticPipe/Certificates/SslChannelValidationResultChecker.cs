/*
 * Interprets the SslPolicyErrors flags and chain status reported for a TLS connection. The public
 * checks each look at flags: no errors at all, no missing certificate together with no chain
 * errors, or no name mismatch. IsCertificateValidationAllowed decides whether chain errors are of
 * a kind that the further checks may still override.
 */
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace PlasticPipe.Certificates
{
    public static class SslChannelValidationResultChecker
    {
        public static bool IsAccepted(SslPolicyErrors errors)
        {
            return errors == SslPolicyErrors.None;
        }

        public static bool IsValidCertificate(SslPolicyErrors errors)
        {
            return (!AreThereMissingCertificates(errors) && !ContainsChainErrors(errors));
        }

        public static bool IsValidHostName(SslPolicyErrors errors)
        {
            return !IsCertificateNameMismatch(errors);
        }

        /// <summary>
        /// When no chain error flag is set there is nothing to block, so the chain itself is not
        /// inspected.
        /// </summary>
        public static bool IsCertificateValidationAllowed(
            SslPolicyErrors sslPolicyErrors, X509Chain chain)
        {
            if (!ContainsChainErrors(sslPolicyErrors))
                return true;

            return IsCertificateValidationAllowed(chain);
        }

        static bool AreThereMissingCertificates(SslPolicyErrors errors)
        {
            return IsFlagSet(SslPolicyErrors.RemoteCertificateNotAvailable, errors);
        }

        static bool ContainsChainErrors(SslPolicyErrors errors)
        {
            return IsFlagSet(SslPolicyErrors.RemoteCertificateChainErrors, errors);
        }

        static bool IsCertificateNameMismatch(SslPolicyErrors errors)
        {
            return IsFlagSet(SslPolicyErrors.RemoteCertificateNameMismatch, errors);
        }

        /// <summary>
        /// True only when every bit of flag is set in flags. For example, flags
        /// RemoteCertificateChainErrors | RemoteCertificateNameMismatch tested for
        /// RemoteCertificateChainErrors gives true.
        /// </summary>
        static bool IsFlagSet(SslPolicyErrors flag, SslPolicyErrors flags)
        {
            return (flags & flag) == flag;
        }

        /// <summary>
        /// A null ChainStatus array allows validation; otherwise a single stopper status blocks it.
        /// </summary>
        static bool IsCertificateValidationAllowed(X509Chain chain)
        {
            if (chain.ChainStatus == null)
                return true;

            foreach (X509ChainStatus chainStatus in chain.ChainStatus)
            {
                if (IsStopper(chainStatus.Status))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Clears the allowed bits and reports a stopper if any bit is left. For example,
        /// UntrustedRoot | NotTimeValid leaves NotTimeValid, so it stops, while UntrustedRoot |
        /// PartialChain leaves nothing.
        /// </summary>
        static bool IsStopper(X509ChainStatusFlags status)
        {
            return ((status & ~ALLOWED_CHAIN_ERRORS) != X509ChainStatusFlags.NoError);
        }

        const X509ChainStatusFlags ALLOWED_CHAIN_ERRORS = X509ChainStatusFlags.UntrustedRoot |
            X509ChainStatusFlags.PartialChain |
            X509ChainStatusFlags.RevocationStatusUnknown |
            X509ChainStatusFlags.OfflineRevocation |
            X509ChainStatusFlags.NotTimeNested |
            X509ChainStatusFlags.NoError;
    }
}
