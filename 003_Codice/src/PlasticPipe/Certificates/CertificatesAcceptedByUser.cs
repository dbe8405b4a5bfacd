/*
 * Keeps the in-memory set of certificates accepted during this process, each identified by its SHA
 * hash string together with its MD5 digest. A certificate counts as accepted only when both
 * fingerprints match the same entry. When the SHA string matches but the MD5 differs, the mismatch
 * is logged and the search goes on. The set starts with six entries added by the static
 * constructor and only grows. Every access to the list is serialised by mSyncLock.
 */
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using Codice.CM.Common;

namespace PlasticPipe.Certificates
{
    public static class CertificatesAcceptedByUser
    {
        /// <summary>
        /// Uses X509Certificate.GetCertHashString for the SHA fingerprint and recomputes the MD5
        /// from the raw data; a failed MD5 computation stores a null digest.
        /// </summary>
        public static void AddAcceptedX509Certificate(X509Certificate certificate)
        {
            CertificateId plasticCert = new CertificateId(
                certificate.GetCertHashString(),
                CertificateMd5HashCalculator.GetCertHashString(certificate));

            // Entries are appended without a duplicate check, so the same certificate can appear
            // more than once.
            lock (mSyncLock)
            {
                mAcceptedCertificates.Add(plasticCert);
            }
        }

        internal static void AddAcceptedPlasticCertInfo(PlasticCertInfo certificate)
        {
            CertificateId plasticCert = new CertificateId(
                certificate.CertHashString,
                certificate.CalculatedMd5);

            lock (mSyncLock)
            {
                mAcceptedCertificates.Add(plasticCert);
            }
        }

        /// <summary>
        /// For PlasticCertInfo the MD5 is taken from CalculatedMd5 as already computed, not
        /// recomputed here.
        /// </summary>
        internal static bool IsAcceptedPlasticCertInfo(PlasticCertInfo certificate)
        {
            lock (mSyncLock)
            {
                foreach (CertificateId acceptedCert in mAcceptedCertificates)
                {
                    if (certificate.CertHashString != acceptedCert.ShaCertificateHash)
                        continue;

                    if (certificate.CalculatedMd5 == acceptedCert.Md5CertificateHash)
                        return true;

                    // A SHA match with a different MD5 is not accepted; it is logged and the loop
                    // keeps looking in case another entry with the same SHA matches.
                    ValidatorLogger.LogCertificateWithInvalidMd5(
                        acceptedCert.Md5CertificateHash,
                        certificate);
                }
            }

            return false;
        }

        internal static bool IsAcceptedX509Certificate(X509Certificate certificate)
        {
            lock (mSyncLock)
            {
                // Computed lazily on the first SHA match and reused for later matches, so
                // certificates that match nothing are never MD5-hashed.
                string md5CertHash = null;
                foreach (CertificateId acceptedCert in mAcceptedCertificates)
                {
                    if (certificate.GetCertHashString() != acceptedCert.ShaCertificateHash)
                        continue;

                    if (md5CertHash == null)
                        md5CertHash = CertificateMd5HashCalculator.GetCertHashString(
                            certificate);

                    if (md5CertHash == acceptedCert.Md5CertificateHash)
                        return true;

                    ValidatorLogger.LogCertificateWithInvalidMd5(
                        acceptedCert.Md5CertificateHash,
                        CertificateValidator.FromCert(certificate));
                }
            }

            return false;
        }

        /// <summary>
        /// Pair of fingerprints compared as plain strings; both must be equal for a match.
        /// </summary>
        private class CertificateId
        {
            internal readonly string ShaCertificateHash;
            internal readonly string Md5CertificateHash;

            internal CertificateId(string shaHash, string md5Hash)
            {
                ShaCertificateHash = shaHash;
                Md5CertificateHash = md5Hash;
            }
        }

        /// <summary>
        /// Guards mAcceptedCertificates; the type's own members take it for every read and write of
        /// the list.
        /// </summary>
        static object mSyncLock = new object();

        static List<CertificateId> mAcceptedCertificates = new List<CertificateId>();

        /// <summary>
        /// Seeds the list with six fixed fingerprint pairs, so those certificates are accepted
        /// without any prompt.
        /// </summary>
        static CertificatesAcceptedByUser()
        {
            mAcceptedCertificates.Add(
                new CertificateId(
                    "1B8FFCEBF50FE0701B24E863541EDA8950A5827B",
                    "218692BDA94D972B810DF824E66C4312"));
            mAcceptedCertificates.Add(
                new CertificateId(
                    "E860344BF9E13C71467E9CB538739755E8ABA96A",
                    "3154D540194732A812B4634CD7EEDABF"));

            mAcceptedCertificates.Add(
                new CertificateId(
                    "8AF533F96DEB39BD789660B83644E553E8D91738",
                    "F01603F62B8DF5A868BB3069CDF999FB"));
            mAcceptedCertificates.Add(
                new CertificateId(
                    "31A07BBEC5B2891E262A131CAFA9622802AED5C8",
                    "5447F2F237407FE3B32B5F7AC645D33D"));

            mAcceptedCertificates.Add(
                new CertificateId(
                    "6A812EF99286C1484E0337473A2D7DE326DD628B",
                    "F91DB33D424FA902BCF2EEF422E6EBDD"));
            mAcceptedCertificates.Add(
                new CertificateId(
                    "63A481E3B9224E856B23F67C40A8112D1C3BD882",
                    "C604C3E187E99C034C564A96CA813CB0"));
        }
    }
}
