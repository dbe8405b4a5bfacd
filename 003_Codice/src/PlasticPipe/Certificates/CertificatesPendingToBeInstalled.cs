/*
 * Queues server certificates the user chose to add to the store until the connection that presents
 * them checks whether they must be installed. Entries are keyed by the SHA hash string and
 * validated by MD5 digest. Each entry is removed on its first lookup, so the install check is
 * one-shot. All access to the dictionary goes through mLock, and logging happens after the lock is
 * released.
 */
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

using Codice.CM.Common;

namespace PlasticPipe.Certificates
{
    public static class CertificatesPendingToBeInstalled
    {
        /// <summary>
        /// The first certificate stored for a SHA key wins. A later one with the same MD5 is
        /// ignored, and one with a different MD5 is logged but does not replace it.
        /// </summary>
        public static void Add(PlasticCertInfo certInfo)
        {
            PlasticCertInfo existingCertificate;
            lock (mLock)
            {
                if (!mPendingList.TryGetValue(certInfo.CertHashString, out existingCertificate))
                {
                    mPendingList.Add(certInfo.CertHashString, certInfo);
                    return;
                }

                if (existingCertificate.CalculatedMd5 == certInfo.CalculatedMd5)
                    return;
            }

            ValidatorLogger.LogCertificateWithInvalidMd5(existingCertificate.CalculatedMd5, certInfo);
        }

        /// <summary>
        /// The entry is removed as soon as it is found, before the MD5 comparison. A mismatch
        /// therefore drops the entry and returns false, and it is logged.
        /// </summary>
        internal static bool NeedToBeInstalled(X509Certificate cert)
        {
            PlasticCertInfo pendingCertificate;
            lock (mLock)
            {
                if (!mPendingList.TryGetValue(cert.GetCertHashString(), out pendingCertificate))
                    return false;

                mPendingList.Remove(cert.GetCertHashString());

                string certMd5 = CertificateMd5HashCalculator.GetCertHashString(cert);
                if (certMd5 == pendingCertificate.CalculatedMd5)
                    return true;
            }

            ValidatorLogger.LogCertificateWithInvalidMd5(pendingCertificate.CalculatedMd5,
                CertificateValidator.FromCert(cert));
            return false;
        }

        static object mLock = new object();
        static Dictionary<string, PlasticCertInfo> mPendingList = new Dictionary<string, PlasticCertInfo>();
    }
}
