/*
 * Decides whether a certificate issued to one host name may be used for a connection to another,
 * and extracts the host name a certificate was issued to. The host name is taken from the
 * certificate's simple name when it converts to an X509Certificate2, and otherwise from the CN
 * entry in its subject. The acceptance decision never compares the two names itself. It is
 * delegated to CertificateUi when a UI handler is registered, and otherwise to the aliases already
 * recorded in HostAliasesAcceptedByUser.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;

namespace PlasticPipe.Certificates
{
    public static class CertificateHostValidator
    {
        /// <summary>
        /// Returns false at once when no certificate host name was found; otherwise the result is
        /// exactly what IsAcceptedByUser returns, and a debug line is written only on acceptance.
        /// </summary>
        public static bool IsValidCertificateHost(
            string hostName,
            string certHostName)
        {
            if (certHostName == null)
            {
                ValidatorLogger.Log.Debug(
                    "The certificate host cannot be found.");
                return false;
            }

            bool isValid = IsAcceptedByUser(certHostName, hostName);
            if (isValid)
            {
                ValidatorLogger.Log.DebugFormat(
                    "The certificate issued to {0} is acepted to {1}.",
                    certHostName, hostName);
            }

            return isValid;
        }

        public static string GetCertificateHostName(X509Certificate certificate)
        {
            if (certificate == null)
                return null;

            // Stays unassigned unless the conversion succeeds; it is only read inside the success
            // branch.
            X509Certificate2 cert2;
            if (CertificateVersionConverter.TryToConvertToVersion2(
                certificate,
                out cert2))
            {
                string hostNameFromCert = cert2.GetNameInfo(X509NameType.SimpleName, false);
                if (!string.IsNullOrEmpty(hostNameFromCert))
                    return hostNameFromCert;
            }

            // Fallback parse of the subject: for "CN=server.local, O=Org" the single match
            // captures "server.local", stopping at the first comma.
            Regex hostRegex = new Regex(@"CN\s*=\s*([^,]*)");
            MatchCollection certMatch = hostRegex.Matches(certificate.Subject);

            // A subject with no CN, or with more than one CN match, yields null rather than
            // picking one.
            if (certMatch.Count != 1)
                return null;

            if (!certMatch[0].Success)
                return null;

            if (certMatch[0].Groups.Count < 2)
                return null;

            return certMatch[0].Groups[1].Value;
        }

        static bool IsAcceptedByUser(string certHostName, string hostName)
        {
            // Without a registered UI nobody can be asked, so only a host pairing accepted earlier
            // in the process passes.
            if (!CertificateUi.IsInitialized)
            {
                return HostAliasesAcceptedByUser.IsAlreadyAccepted(certHostName, hostName);
            }

            // AcceptInvalidHostname checks the recorded aliases first and only prompts through the
            // handler when the pair is new.
            if (!CertificateUi.AcceptInvalidHostname(certHostName, hostName))
            {
                ValidatorLogger.Log.InfoFormat(
                    "The certificate issued to {0} has not been accepted to {1} by the user.",
                    certHostName, hostName);
                return false;
            }

            ValidatorLogger.Log.InfoFormat(
                "The certificate issued to {0} has been accepted to {1} by the user.",
                certHostName, hostName);
            return true;
        }
    }
}
