/*
 * Loads a PFX file and its password into an X509Certificate2 marked Exportable, and accepts it
 * only when it carries a private key. Every failure, whether a missing key or an exception while
 * reading the file, is logged and returns null, so callers must check the result.
 */
using System;
using System.Security.Cryptography.X509Certificates;

using Codice.LogWrapper;

namespace PlasticPipe.Certificates
{
    public static class PfxCertificate
    {
        public static X509Certificate2 Load(string pfxPath, string password)
        {
            try
            {
                X509Certificate2 cert = new X509Certificate2(
                    pfxPath, password, X509KeyStorageFlags.Exportable);

                if (cert.PrivateKey == null)
                {
                    mLog.ErrorFormat(
                        "Certificate '{0}' is not valid. It doesn't include a private key", pfxPath);
                    return null;
                }

                return cert;
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Error importing certificate '{0}': {1},", pfxPath, ex.Message);

                mLog.Debug(ex.StackTrace);
                return null;
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("Channel");
    }
}
