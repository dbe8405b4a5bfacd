/*
 * Computes an MD5 digest of a certificate's raw data and renders it as uppercase hexadecimal,
 * giving a second fingerprint that the acceptance and pending-install lists compare alongside the
 * SHA hash string. Any failure while hashing produces null instead of an exception, and that null
 * passes through the hex conversion unchanged.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace PlasticPipe.Certificates
{
    internal static class CertificateMd5HashCalculator
    {
        internal static string GetCertHashString(X509Certificate certificate)
        {
            return ToHex(GetCertHash(certificate));
        }

        /// <summary>
        /// Any exception, including a null certificate, is swallowed and reported as a null hash;
        /// the MD5 instance is disposed in every path.
        /// </summary>
        internal static byte[] GetCertHash(X509Certificate certificate)
        {
            MD5 md5 = null;

            try
            {
                md5 = MD5.Create();
                byte[] certRawData = certificate.GetRawCertData();
                return md5.ComputeHash(certRawData);
            }
            catch
            {
                return null;
            }
            finally
            {
                if (md5 != null)
                    md5.Dispose();
            }
        }

        /// <summary>
        /// Two uppercase digits per byte, so a 16-byte MD5 digest becomes a 32-character string
        /// such as "0A1B…".
        /// </summary>
        static string ToHex(byte[] data)
        {
            if (data == null)
                return null;

            StringBuilder builder = new StringBuilder(data.Length * 2);
            foreach (byte val in data)
                builder.Append(val.ToString("X2"));
            return builder.ToString();
        }
    }
}
