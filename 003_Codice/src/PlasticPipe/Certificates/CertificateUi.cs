/*
 * Holds the process-wide certificate prompt handler and routes server-certificate and host-name
 * decisions through it. Decisions are recorded in session lists, so the same question is not asked
 * twice. A handler must be registered through RegisterHandler before any method that prompts is
 * called, because those methods dereference it directly. IsInitialized lets callers check this
 * first.
 */
using System;

using Codice.CM.Common;
using System.Security.Cryptography.X509Certificates;

namespace PlasticPipe.Certificates
{
    public class CertificateUi
    {
        /// <summary>
        /// True once any handler has been registered; registering null makes it false again.
        /// </summary>
        public static bool IsInitialized
        {
            get { return mHandler != null; }
        }

        public static void RegisterHandler(IChannelCertificateUI handler)
        {
            mHandler = handler;
        }

        /// <summary>
        /// The checks run in a fixed order. A certificate already installed returns AddToStore
        /// without prompting, and one accepted earlier in the session returns DoNotAddToStore. Only
        /// then is the user asked.
        /// </summary>
        public static CertOperationResult AcceptServerCertificateForServer(PlasticCertInfo cert)
        {
            if (CertificateValidator.IsCertificateInstalled(cert))
                return CertOperationResult.AddToStore;

            if (CertificatesAcceptedByUser.IsAcceptedPlasticCertInfo(cert))
                return CertOperationResult.DoNotAddToStore;

            CertOperationResult result = AcceptServerCertificate(cert);

            // A cancelled prompt is not recorded, so the same certificate will be asked about
            // again next time.
            if (result.Equals(CertOperationResult.Cancel))
                return result;

            // Only an AddToStore answer queues the certificate for installation. Every answer
            // other than Cancel marks it accepted for the rest of the session.
            if (result.Equals(CertOperationResult.AddToStore))
                CertificatesPendingToBeInstalled.Add(cert);

            CertificatesAcceptedByUser.AddAcceptedPlasticCertInfo(cert);

            return result;
        }

        /// <summary>
        /// Requires a registered handler, because a pair not already accepted is passed straight to
        /// mHandler.
        /// </summary>
        public static bool AcceptInvalidHostname(string certHostname,
            string serverHostname)
        {
            if (HostAliasesAcceptedByUser.IsAlreadyAccepted(certHostname, serverHostname))
                return true;

            bool accepted = mHandler.AcceptInvalidHostname(
                certHostname, serverHostname);

            if (accepted)
                HostAliasesAcceptedByUser.Add(certHostname, serverHostname);

            return accepted;
        }

        /// <summary>
        /// Returns the CN entry including its label, for example "O=x, CN=host, C=y" gives
        /// "CN=host". A string without "CN=" is returned whole, and null or empty gives "".
        /// </summary>
        public static string GetCnField(string s)
        {
            if (s == null || s.Length == 0)
                return "";

            const string LabelToken = "CN=";
            int startIndex = s.IndexOf(LabelToken);
            if (startIndex == -1)
                return s;

            string t_s = s.Substring(startIndex);
            int endIndex = t_s.IndexOf(',');
            if (endIndex == -1)
                return t_s;

            string cnField = t_s.Substring(0, endIndex);
            return cnField;
        }

        /// <summary>
        /// A certificate flagged as already installed on the server is shown as a changed
        /// certificate; anything else is shown as a new one.
        /// </summary>
        internal static CertOperationResult AcceptServerCertificate(PlasticCertInfo cert)
        {
            return cert.bAlreadyInstalledOnServer ?
                mHandler.AcceptChangedServerCertificate(cert) :
                mHandler.AcceptNewServerCertificate(cert);
        }

        private static IChannelCertificateUI mHandler;
    }
}
