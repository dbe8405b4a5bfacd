/*
 * Decides whether a server certificate that failed the standard TLS checks may still be trusted,
 * and keeps the local record of those decisions. IsValid tries, in order, the list of certificates
 * already accepted, the validity dates, a lookup in the custom "Plastic Client" store and the
 * personal "My" store (current user, then local machine), and finally a prompt through
 * CertificateUi. A certificate accepted by any of these is added to the accepted list, so later
 * calls stop at the first check. FromCert builds the PlasticCertInfo snapshot shown to the user,
 * and the PlasticCertInfo overload of IsCertificateInstalled matches such a snapshot against the
 * same two stores. Installing writes only to the current user's "Plastic Client" store, and the
 * three non-private entry points log a warning when they take over 500 ms.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

using Codice.CM.Common;

namespace PlasticPipe.Certificates
{
    public static class CertificateValidator
    {
        /// <summary>
        /// Returns true when the certificate may be used despite the TLS errors, and false for a
        /// null certificate. The elapsed time is measured in the finally block, so a slow call is
        /// logged whichever branch returns and also when an exception escapes.
        /// </summary>
        public static bool IsValid(X509Certificate certificate)
        {
            if (certificate == null)
                return false;

            int iStart = Environment.TickCount;

            try
            {
                // A certificate accepted earlier returns true before the date check and the store
                // lookups, and without a second prompt. If it was queued for installation, it is
                // written to the store on this use.
                if (CertificatesAcceptedByUser.IsAcceptedX509Certificate(certificate))
                {
                    if (CertificatesPendingToBeInstalled.NeedToBeInstalled(certificate))
                        InstallCertificate(certificate);

                    return true;
                }

                // A certificate outside its validity period is rejected here, before any store
                // lookup or prompt.
                if (!IsCertificateDateRangeValid(certificate))
                    return false;

                // The order of the two checks matters: the user is prompted only when the
                // certificate is found in neither store, and a rejected prompt ends the call with
                // false.
                if (!IsInstalled(certificate) && !IsAcceptedByUser(certificate))
                    return false;

                // Both installed and user-accepted certificates are remembered here, so the next
                // call for the same certificate returns at the first check.
                CertificatesAcceptedByUser.AddAcceptedX509Certificate(certificate);

                return true;
            }
            finally
            {
                // Environment.TickCount counts milliseconds. For example, a start of 1000 and an
                // end of 1700 give 700, which is over the 500 ms limit and triggers the warning.
                int iDiff = Environment.TickCount - iStart;

                if (iDiff > 500)
                    ValidatorLogger.Log.WarnFormat("CertificateValidator.IsValid took {0} ms, probably too long", iDiff);
            }
        }

        /// <summary>
        /// Copies the certificate's descriptive fields and both hash forms into a PlasticCertInfo,
        /// for display and for later store comparisons. The cert must not be null, because its
        /// members are read directly.
        /// </summary>
        internal static PlasticCertInfo FromCert(X509Certificate cert)
        {
            int iStart = Environment.TickCount;

            try
            {
                PlasticCertInfo cal = new PlasticCertInfo();

                cal.Subject = cert.Subject;
                cal.Issuer = cert.Issuer;
                cal.Format = cert.GetFormat();
                cal.ExpirationDateString = cert.GetExpirationDateString();
                cal.KeyAlgorithm = cert.GetKeyAlgorithm();
                cal.CertHashString = cert.GetCertHashString();
                cal.CalculatedMd5 = CertificateMd5HashCalculator.GetCertHashString(cert);
                // This flag only checks the current user's custom store, and only by subject name.
                // Any certificate with the same subject sets it, even one whose hashes differ.
                cal.bAlreadyInstalledOnServer = ContainsInstalledCertificatesForHost(cert);

                return cal;
            }
            finally
            {
                int iDiff = Environment.TickCount - iStart;
                if (iDiff > 500)
                    ValidatorLogger.Log.WarnFormat("CertificateValidator.FromCert took {0} ms, probably too long", iDiff);
            }
        }

        /// <summary>
        /// Looks up a PlasticCertInfo snapshot in the custom store first and the personal store
        /// second, each under the current user and then under the local machine, and stops at the
        /// first hit.
        /// </summary>
        internal static bool IsCertificateInstalled(PlasticCertInfo cert)
        {
            int iStart = Environment.TickCount;

            try
            {
                if (IsPlasticInstalledCertificate(cert))
                    return true;

                return IsPersonalInstalledCertificate(cert);
            }
            finally
            {
                int iDiff = Environment.TickCount - iStart;

                if (iDiff > 500)
                    ValidatorLogger.Log.WarnFormat("CertificateValidator.IsCertificateInstalled took {0} ms, probably too long", iDiff);
            }
        }

        static bool IsPlasticInstalledCertificate(PlasticCertInfo cert)
        {
            return IsCertificateInstalled(cert, PLASTIC_STORE_NAME);
        }

        static bool IsPersonalInstalledCertificate(PlasticCertInfo cert)
        {
            return IsCertificateInstalled(cert, "My");
        }

        /// <summary>
        /// The CurrentUser store is checked first; a failure reading either store is logged and
        /// counted as not installed instead of being thrown.
        /// </summary>
        static bool IsCertificateInstalled(PlasticCertInfo cert, string storeName)
        {
            // Only CryptographicException is caught here, so other exceptions from the current
            // user lookup reach the caller. The local machine lookup below catches every
            // exception.
            X509Store store = new X509Store(storeName, StoreLocation.CurrentUser);
            try
            {
                if (IsCertificateInstalled(cert, store))
                    return true;
            }
            catch (CryptographicException ex)
            {
                ValidatorLogger.Log.DebugFormat(
                    "IsCertificateInstalled. The store '{0}' at '{1}' cannot be open. Error: {2}",
                    storeName, StoreLocation.CurrentUser, ex.Message);
            }

            try
            {
                store = new X509Store(storeName, StoreLocation.LocalMachine);
                return IsCertificateInstalled(cert, store);
            }
            catch (Exception ex)
            {
                ValidatorLogger.Log.DebugFormat("The local machine certificates are not accessible. Error: {0}", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Compares DateTime.Now with NotBefore and NotAfter when an X509Certificate2 is available.
        /// Otherwise it parses the effective and expiration date strings of the base class.
        /// </summary>
        static bool IsCertificateDateRangeValid(X509Certificate certificate)
        {
            DateTime currentDate = DateTime.Now;

            X509Certificate2 cert_v2;
            if (CertificateVersionConverter.TryToConvertToVersion2(certificate, out cert_v2))
            {
                if (currentDate > cert_v2.NotAfter)
                {
                    ValidatorLogger.Log.DebugFormat(
                        "The certificate is expired. Expiration date {0}", cert_v2.NotAfter);
                    return false;
                }

                if (currentDate < cert_v2.NotBefore)
                {
                    ValidatorLogger.Log.DebugFormat(
                        "The certificate is not still valid. Effective date {0}", cert_v2.NotBefore);
                    return false;
                }

                return true;
            }

            // On this fallback path, a date string that cannot be parsed is logged and treated as
            // passing, so the check rejects only on dates it could read.
            string effectiveDateString = certificate.GetEffectiveDateString();

            DateTime effectiveDate;
            if (!DateTime.TryParse(effectiveDateString, out effectiveDate))
            {
                ValidatorLogger.Log.Info("The certificate effective date cannot be checked");
                return true;
            }

            if (currentDate < effectiveDate)
            {
                ValidatorLogger.Log.DebugFormat(
                    "The certificate is not still valid. Effective date {0}", effectiveDate);
                return false;
            }

            string expirationDateString = certificate.GetExpirationDateString();

            DateTime expirationDate;
            if (!DateTime.TryParse(expirationDateString, out expirationDate))
            {
                ValidatorLogger.Log.Info("The certificate expiration date cannot be checked");
                return true;
            }

            if (currentDate > expirationDate)
            {
                ValidatorLogger.Log.DebugFormat("The certificate is expired. Expiration date {0}", expirationDate);
                return false;
            }

            return true;
        }

        /// <summary>
        /// A store entry matches only when its subject, its GetCertHashString value (the SHA-1
        /// hash) and its MD5 hash all equal the snapshot's values. The cheap string comparisons run
        /// first, so MD5 is computed only for candidates. OpenExistingOnly makes a missing store
        /// throw instead of being created, and the store is closed in every case.
        /// </summary>
        static bool IsCertificateInstalled(PlasticCertInfo cert, X509Store store)
        {
            try
            {
                store.Open(OpenFlags.OpenExistingOnly);

                foreach (X509Certificate2 otherCert in store.Certificates)
                {
                    if (otherCert.Subject != cert.Subject)
                        continue;

                    if (otherCert.GetCertHashString() != cert.CertHashString)
                        continue;

                    string otherCertMd5Hash = CertificateMd5HashCalculator.GetCertHashString(otherCert);

                    if (otherCertMd5Hash == cert.CalculatedMd5)
                        return true;
                }

                return false;
            }
            finally
            {
                store.Close();
            }
        }

        /// <summary>
        /// Uses the same store order as the PlasticCertInfo overload: the custom store, then the
        /// personal store.
        /// </summary>
        static bool IsInstalled(X509Certificate certificate)
        {
            if (IsPlasticInstalledCertificate(certificate))
                return true;

            return IsPersonalInstalledCertificate(certificate);
        }

        /// <summary>
        /// When no CertificateUi has been initialized, the certificate counts as rejected and no
        /// prompt is shown.
        /// </summary>
        static bool IsAcceptedByUser(X509Certificate certificate)
        {
            if (!CertificateUi.IsInitialized)
                return false;

            CertOperationResult result = CertificateUi.AcceptServerCertificate(CertificateValidator.FromCert(certificate));

            return ProcessCertOperationResult(certificate, result);
        }

        /// <summary>
        /// Maps the user's answer to a result. Cancel rejects, DoNotAddToStore accepts without
        /// installing, and AddToStore accepts and installs at once. Any other value throws
        /// NotSupportedException.
        /// </summary>
        static bool ProcessCertOperationResult(X509Certificate certificate, CertOperationResult result)
        {
            switch (result)
            {
                case CertOperationResult.Cancel:
                    ValidatorLogger.Log.InfoFormat("The certificate {0} has been rejected by the user", certificate.GetCertHashString());
                    return false;
                case CertOperationResult.DoNotAddToStore:
                    ValidatorLogger.Log.InfoFormat("The certificate {0} has been accepted by the user, but it will not be installed.", certificate.GetCertHashString());
                    return true;
                case CertOperationResult.AddToStore:
                    ValidatorLogger.Log.InfoFormat("The certificate {0} has been accepted by the user and it's going to be installed.", certificate.GetCertHashString());
                    InstallCertificate(certificate);
                    return true;
                default:
                    throw new NotSupportedException("Not supported user action:" + result.ToString());
            }
        }

        /// <summary>
        /// The current user lookup is not wrapped, because its helper already turns
        /// CryptographicException into false. Only the local machine lookup also guards against
        /// other exceptions.
        /// </summary>
        static bool IsPlasticInstalledCertificate(X509Certificate certificate)
        {
            if (IsCertificateInstalled(certificate, PLASTIC_STORE_NAME, StoreLocation.CurrentUser))
                return true;

            try
            {
                return IsCertificateInstalled(certificate, PLASTIC_STORE_NAME, StoreLocation.LocalMachine);
            }
            catch (Exception ex)
            {
                ValidatorLogger.Log.DebugFormat("The local machine certificates are not accessible. Error: {0}", ex.Message);
                return false;
            }
        }

        static bool IsPersonalInstalledCertificate(X509Certificate certificate)
        {
            if (IsCertificateInstalled(certificate, StoreName.My, StoreLocation.CurrentUser))
                return true;

            try
            {
                return IsCertificateInstalled(certificate, StoreName.My, StoreLocation.LocalMachine);
            }
            catch (Exception ex)
            {
                ValidatorLogger.Log.DebugFormat("The local machine certificates are not accessible. Error: {0}", ex.Message);
                return false;
            }
        }

        static bool IsCertificateInstalled(X509Certificate certificate, StoreName storeName, StoreLocation storeLocation)
        {
            X509Store store = new X509Store(storeName, storeLocation);
            return IsCertificateInstalled(certificate, store);
        }

        static bool IsCertificateInstalled(
            X509Certificate certificate, string storeName, StoreLocation storeLocation)
        {
            X509Store store = new X509Store(storeName, storeLocation);
            return IsCertificateInstalled(certificate, store);
        }

        /// <summary>
        /// Opens the store with OpenExistingOnly. A store that cannot be opened is logged and
        /// counted as not holding the certificate. Exceptions other than CryptographicException
        /// propagate, and the store is closed in every case.
        /// </summary>
        static bool IsCertificateInstalled(X509Certificate certificate, X509Store store)
        {
            try
            {
                store.Open(OpenFlags.OpenExistingOnly);
                return ContainsCertificate(certificate, store.Certificates);
            }
            catch (CryptographicException ex)
            {
                ValidatorLogger.Log.DebugFormat(
                    "IsCertificateInstalled. The store '{0}' at '{1}' cannot be open. Error: {2}",
                    store.Name, store.Location, ex.Message);
                return false;
            }
            finally
            {
                store.Close();
            }
        }

        /// <summary>
        /// Uses the thumbprint search when the certificate can be turned into an X509Certificate2,
        /// and the serial number search otherwise.
        /// </summary>
        static bool ContainsCertificate(
            X509Certificate certificate, X509Certificate2Collection certificates)
        {
            X509Certificate2 cert_v2;
            if (CertificateVersionConverter.TryToConvertToVersion2(certificate, out cert_v2))
                return ContainsCertificate_V2(cert_v2, certificates);

            return ContainsCertificate_V1(certificate, certificates);
        }

        /// <summary>
        /// Each serial match must also have the same issuer, the same hash string and the same MD5
        /// hash before it counts. Find is called with validOnly false, so expired or untrusted
        /// store entries can still match.
        /// </summary>
        static bool ContainsCertificate_V1(
            X509Certificate certificate, X509Certificate2Collection certificates)
        {
            // Search by serial number
            X509Certificate2Collection sameSerial =
                certificates.Find(X509FindType.FindBySerialNumber, certificate.GetSerialNumberString(), false);

            if (sameSerial.Count == 0)
                return false;

            // If we find the same serial, check the hashes
            foreach (X509Certificate cert in sameSerial)
            {
                if (cert.Issuer != certificate.Issuer)
                    continue;

                if (cert.GetCertHashString() != certificate.GetCertHashString())
                    continue;

                if (HaveSameMd5Hash(cert, certificate))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// A thumbprint hit is confirmed by also comparing MD5 hashes, and Find again ignores
        /// whether the store entry is valid.
        /// </summary>
        static bool ContainsCertificate_V2(
            X509Certificate2 certificate, X509Certificate2Collection certificates)
        {
            // Search by thumbprint
            X509Certificate2Collection sameThumbprint =
                certificates.Find(X509FindType.FindByThumbprint, certificate.Thumbprint, false);

            if (sameThumbprint.Count == 0)
                return false;

            // If we find the same thumbprint, check the hashes
            foreach (X509Certificate cert in sameThumbprint)
            {
                if (HaveSameMd5Hash(cert, certificate))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Computes the MD5 hash of both certificates and compares the two arrays byte by byte.
        /// </summary>
        static bool HaveSameMd5Hash(X509Certificate cert1, X509Certificate cert2)
        {
            return HashComparer.AreEquals(CertificateMd5HashCalculator.GetCertHash(cert1), CertificateMd5HashCalculator.GetCertHash(cert2));
        }

        /// <summary>
        /// Matches by subject distinguished name only, and only in the current user's custom store.
        /// A store that cannot be opened counts as no match.
        /// </summary>
        static bool ContainsInstalledCertificatesForHost(X509Certificate certificate)
        {
            X509Store store = new X509Store(PLASTIC_STORE_NAME, StoreLocation.CurrentUser);

            try
            {
                store.Open(OpenFlags.OpenExistingOnly);
                X509Certificate2Collection collection = store.Certificates.Find(X509FindType.FindBySubjectDistinguishedName, certificate.Subject, false);
                return (collection.Count > 0);
            }
            catch (CryptographicException ex)
            {
                ValidatorLogger.Log.DebugFormat(
                    "ContainsInstalledCertificatesForHost. The store '{0}' at '{1}' cannot be open. Error: {2}",
                    store.Name, store.Location, ex.Message);
                return false;
            }
            finally
            {
                store.Close();
            }
        }

        /// <summary>
        /// The conversion to X509Certificate2 is needed because X509Store.Add takes that type; if
        /// it fails, the error is logged and nothing is installed. A failure to open the store for
        /// writing or to add the certificate propagates to the caller, and the success message is
        /// logged only after both steps.
        /// </summary>
        static void InstallCertificate(X509Certificate certificate)
        {
            X509Certificate2 cert_v2;
            if (!CertificateVersionConverter.TryToConvertToVersion2(certificate, out cert_v2))
            {
                ValidatorLogger.Log.ErrorFormat("The certificate {0} cannot be installed.",
                    certificate.GetCertHashString());
                return;
            }

            X509Store store = new X509Store(PLASTIC_STORE_NAME, StoreLocation.CurrentUser);

            try
            {
                store.Open(OpenFlags.ReadWrite);
                store.Add(cert_v2);
            }
            finally
            {
                store.Close();
            }

            ValidatorLogger.Log.InfoFormat("The certificate {0} has been installed.", certificate.GetCertHashString());
        }

        /// <summary>
        /// Name of the custom store, looked up under both the current user and the local machine,
        /// where accepted certificates are installed for the current user.
        /// </summary>
        const string PLASTIC_STORE_NAME = "Plastic Client";
    }
}
