/*
 * Builds indented, multi-line text reports about TLS certificate validation outcomes and writes
 * them to the "Channel" logger. Each public entry point starts a StringBuilder with a heading
 * line, then calls AppendValidationInfo, which adds sender, certificate, chain and policy errors
 * through smaller Append helpers that share one indentation scheme. Valid and accepted
 * certificates are logged only at debug level, rejections at info and validation failures at
 * error. Certificates that convert to X509Certificate2 get a dump that includes the version;
 * others get the V1 fields, which include the serial number.
 */
using System;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;

using Codice.CM.Common;
using Codice.Utils;
using Codice.LogWrapper;

namespace PlasticPipe.Certificates
{
    public static class ValidatorLogger
    {
        /// <summary>
        /// Shared by every method here, so all reports go to the logger named Channel.
        /// </summary>
        public static readonly ILog Log = LogManager.GetLogger("Channel");

        public static void LogValidCertificateInfo(
            string senderHostName, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            // Returns before building anything, so the report text costs nothing when debug
            // logging is off.
            if (!Log.IsDebugEnabled())
                return;

            StringBuilder logInfo = new StringBuilder();
            logInfo.AppendLine("Valid certificate validation info:");
            AppendValidationInfo(
                senderHostName, certificate, chain, sslPolicyErrors, 1, logInfo);
            Log.DebugFormat(logInfo.ToString());
        }

        public static void LogValidationCertificateError(
            string senderHostName, X509Certificate certificate, X509Chain chain,
            SslPolicyErrors sslPolicyErrors, Exception ex)
        {
            StringBuilder logInfo = new StringBuilder();
            logInfo.AppendLine("Error validating certificate:");

            // Certificate and chain details are added only when info logging is enabled, but the
            // heading and the exception are always logged at error level.
            if (Log.IsInfoEnabled())
                AppendValidationInfo(
                    senderHostName, certificate, chain, sslPolicyErrors, 1, logInfo);

            // Error details use indentation level 1, matching the validation block above them.
            AppendErrorInfo(ex, 1, logInfo);
            Log.Error(logInfo.ToString());
        }

        public static void LogInvalidCertificateError(
            string senderHostName, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            StringBuilder logInfo = new StringBuilder();
            logInfo.AppendLine("Rejected certificate validation info:");
            AppendValidationInfo(
                senderHostName, certificate, chain, sslPolicyErrors, 1, logInfo);
            Log.Info(logInfo.ToString());
        }

        /// <summary>
        /// Same shape as LogValidCertificateInfo, differing only in its heading text.
        /// </summary>
        internal static void LogAcceptedCertificate(
            string senderHostName, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            if (!Log.IsDebugEnabled())
                return;

            StringBuilder logInfo = new StringBuilder();
            logInfo.AppendLine("Accepted certificate validation info:");
            AppendValidationInfo(
                senderHostName, certificate, chain, sslPolicyErrors, 1, logInfo);
            Log.DebugFormat(logInfo.ToString());
        }

        /// <summary>
        /// Works on a PlasticCertInfo rather than an X509Certificate, reporting the stored MD5 next
        /// to the rejected certificate's fields, always at info level.
        /// </summary>
        internal static void LogCertificateWithInvalidMd5(
            string acceptedMd5, PlasticCertInfo rejected)
        {
            StringBuilder logInfo = new StringBuilder();
            logInfo.AppendLine(
                "Rejected certificate because the MD5 of the stored one doesn't match the new received one:");

            logInfo.AppendLine("Accepted certificate MD5:" + acceptedMd5);

            logInfo.AppendLine("Rejected certificate:");
            LogCertInfo(rejected, 1, logInfo);

            Log.Info(logInfo.ToString());
        }

        /// <summary>
        /// Fixed order: sender, certificate, chain, then the SslPolicyErrors value, each section
        /// starting at the given indentation level.
        /// </summary>
        static void AppendValidationInfo(
            string senderHostName, X509Certificate certificate, X509Chain chain,
            SslPolicyErrors sslPolicyErrors, int indentationLvl, StringBuilder sb)
        {
            AppendProperty("Sender", senderHostName, indentationLvl, sb);
            AppendCertificationInfo(certificate, indentationLvl, sb);
            AppendChainInfo(chain, indentationLvl, sb);
            AppendProperty("SslPolicyErrors", sslPolicyErrors, indentationLvl, sb);
        }

        static void AppendCertificationInfo(
            X509Certificate certificate, int indentationLvl, StringBuilder sb)
        {
            AppendIndentation(indentationLvl, sb);

            // A null certificate yields a single line at the current level instead of a nested
            // section.
            if (certificate == null)
            {
                sb.AppendLine("Cetificate not available.");
                return;
            }

            sb.AppendLine("Certificate:");

            // The heading stays at the caller's level and the fields go one level deeper, so with
            // level 1 the heading gets 2 spaces and each field gets 4.
            if (CertificateVersionConverter.TryToConvertToVersion2(
                    certificate, out X509Certificate2 certificateV2))
            {
                AppendCertificateV2Info(certificateV2, ++indentationLvl, sb);
                return;
            }

            AppendCertificateV1Info(certificate, ++indentationLvl, sb);
        }

        static void AppendChainInfo(X509Chain chain, int indentationLvl, StringBuilder sb)
        {
            AppendIndentation(indentationLvl, sb);
            sb.AppendLine("Chain:");

            indentationLvl++;

            AppendChainPolicy(chain.ChainPolicy, indentationLvl, sb);

            // Status entries are appended only on Windows; on other platforms the chain section
            // holds just the policy.
            if (PlatformIdentifier.IsWindows())
                AppendChainStatus(chain.ChainStatus, indentationLvl, sb);
        }

        static void AppendChainPolicy(
            X509ChainPolicy chainPolicy, int indentationLvl, StringBuilder sb)
        {
            AppendIndentation(indentationLvl, sb);
            sb.AppendLine("Policy:");

            indentationLvl++;

            AppendProperty(
                "Revocation mode", chainPolicy.RevocationMode, indentationLvl, sb);
            AppendProperty(
                "Revocation flags", chainPolicy.RevocationFlag, indentationLvl, sb);
            AppendProperty(
                "Verification flags", chainPolicy.VerificationFlags, indentationLvl, sb);
            AppendProperty(
                "Verification time", chainPolicy.VerificationTime, indentationLvl, sb);
        }

        static void AppendChainStatus(
            X509ChainStatus[] chainStatus, int indentationLvl, StringBuilder sb)
        {
            // A null status array is reported as length 0, giving the same output as an empty
            // array.
            if (chainStatus == null)
            {
                AppendProperty(
                    "Status length", 0, indentationLvl, sb);
                return;
            }

            AppendProperty(
                    "Status length", chainStatus.Length, indentationLvl, sb);

            // Each status is nested one level under the length line; at level 2 the length line
            // gets 4 spaces and each "* Status" line gets 6.
            indentationLvl++;

            foreach (X509ChainStatus status in chainStatus)
            {
                AppendProperty(
                    "* Status", status.Status, indentationLvl, sb);
            }
        }

        /// <summary>
        /// Used when conversion to X509Certificate2 fails; it includes the serial number, which the
        /// V2 dump leaves out, but no version.
        /// </summary>
        static void AppendCertificateV1Info(
            X509Certificate certificate, int indentationLvl, StringBuilder sb)
        {
            AppendProperty("SHA1", certificate.GetCertHashString(), indentationLvl, sb);
            AppendProperty("MD5", CertificateMd5HashCalculator.GetCertHashString(certificate), indentationLvl, sb);
            AppendProperty("Serial", certificate.GetSerialNumberString(), indentationLvl, sb);
            AppendProperty("Subject", certificate.Subject, indentationLvl, sb);
            AppendProperty("Issuer", certificate.Issuer, indentationLvl, sb);
            AppendProperty("Expiration", certificate.GetExpirationDateString(), indentationLvl, sb);
        }

        static void AppendCertificateV2Info(
            X509Certificate2 certificate, int indentationLvl, StringBuilder sb)
        {
            AppendProperty("SHA1", certificate.GetCertHashString(), indentationLvl, sb);
            AppendProperty("MD5", CertificateMd5HashCalculator.GetCertHashString(certificate), indentationLvl, sb);
            AppendProperty("Subject", certificate.Subject, indentationLvl, sb);
            AppendProperty("Issuer", certificate.Issuer, indentationLvl, sb);
            AppendProperty("Expiration", certificate.GetExpirationDateString(), indentationLvl, sb);
            AppendProperty("Version", certificate.Version, indentationLvl, sb);
        }

        /// <summary>
        /// Writes one "name: value" line; the value goes through StringBuilder.Append(object), so a
        /// null value leaves nothing after the colon.
        /// </summary>
        static void AppendProperty(
            string name, object value, int indentationLvl, StringBuilder sb)
        {
            AppendIndentation(indentationLvl, sb);

            sb.Append(name);
            sb.Append(": ");
            sb.Append(value);
            sb.AppendLine();
        }

        /// <summary>
        /// Appends level times INDENTATION_SPACES spaces, so level 0 adds nothing and level 3 adds
        /// 6.
        /// </summary>
        static void AppendIndentation(int level, StringBuilder sb)
        {
            for (int i = 0; i < level * INDENTATION_SPACES; i++)
                sb.Append(' ');
        }

        static void AppendErrorInfo(
            Exception ex, int indentationLvl, StringBuilder sb)
        {
            AppendIndentation(indentationLvl, sb);
            sb.Append("Error: ");
            sb.AppendLine(ex.Message);

            // The stack trace is appended on its own lines without indentation.
            sb.AppendLine(ex.StackTrace);
        }

        /// <summary>
        /// Prints the fields that PlasticCertInfo carries, including key algorithm and format,
        /// which the X509 dumps do not show.
        /// </summary>
        static void LogCertInfo(
            PlasticCertInfo cert, int indentationLvl, StringBuilder sb)
        {
            AppendProperty("SHA1", cert.CertHashString, indentationLvl, sb);
            AppendProperty("MD5", cert.CalculatedMd5, indentationLvl, sb);
            AppendProperty("Subject", cert.Subject, indentationLvl, sb);
            AppendProperty("Issuer", cert.Issuer, indentationLvl, sb);
            AppendProperty("Expiration", cert.ExpirationDateString, indentationLvl, sb);
            AppendProperty("KeyAlgorithm", cert.KeyAlgorithm, indentationLvl, sb);
            AppendProperty("Format", cert.Format, indentationLvl, sb);
        }

        /// <summary>
        /// Number of spaces per indentation level, used by AppendIndentation.
        /// </summary>
        const int INDENTATION_SPACES = 2;
    }
}
