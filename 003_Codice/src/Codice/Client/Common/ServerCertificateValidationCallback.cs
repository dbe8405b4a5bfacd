/*
 * Decides whether a server's TLS certificate is accepted, in the shape of a .NET remote
 * certificate validation callback. The host name comes from an HttpWebRequest sender's address,
 * while an SslStream or any other sender gives null. IsValid walks the SslPolicyErrors through
 * SslChannelValidationResultChecker and, as a last step, hands the decision to
 * CertificateValidator. Each outcome is logged, and an exception is logged and then rethrown.
 */
using System;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

using PlasticPipe.Certificates;

namespace Codice.Client.Common
{
  /// <summary>
  /// This class is used as a safety net when sending requests to the server 
  /// This Callback validation method doesn't allow cycles.
  /// Additional information for Cycles might be found in https://developercommunity.visualstudio.com/content/problem/106076/system-out-of-memory-exception-when-c.html
  /// </summary>
  internal static class ServerCertificateValidationCallback
  {
    internal static bool CertificateValidation(
        object sender,
        X509Certificate certificate,
        X509Chain chain,
        SslPolicyErrors sslPolicyErrors)
    {
      // Declared outside the try, so the catch can log the host name when it is known.
      string senderHostName = null;

      try
      {
        senderHostName = GetSenderHostName(sender);

        if (IsValid(senderHostName, certificate, chain, sslPolicyErrors))
        {
          ValidatorLogger.LogValidCertificateInfo(
              senderHostName, certificate, chain, sslPolicyErrors);
          return true;
        }

        ValidatorLogger.LogInvalidCertificateError(
            senderHostName, certificate, chain, sslPolicyErrors);
        return false;
      }
      catch (Exception e)
      {
        ValidatorLogger.LogValidationCertificateError(
            senderHostName, certificate, chain, sslPolicyErrors, e);
        throw;
      }
    }

    static bool IsValid(
        string senderHostName,
        X509Certificate certificate,
        X509Chain chain,
        SslPolicyErrors sslPolicyErrors)
    {
      // Order matters here. An accepted result returns before any host check, and a host mismatch
      // rejects before any certificate check. A certificate with no errors is then accepted.
      // Otherwise CertificateValidator decides, but only if the checker allows further validation
      // for this chain.
      if (SslChannelValidationResultChecker.IsAccepted(
            sslPolicyErrors))
        return true;

      // The local host comparison runs only when the checker does not report the host name as
      // valid, and this branch rejects only if that comparison also fails.
      if (!SslChannelValidationResultChecker.IsValidHostName(sslPolicyErrors) &&
          !IsValidHostName(senderHostName, certificate))
      {
        return false;
      }

      if (SslChannelValidationResultChecker.IsValidCertificate(
            sslPolicyErrors))
        return true;

      if (!SslChannelValidationResultChecker.IsCertificateValidationAllowed(
            sslPolicyErrors, chain))
      {
        return false;
      }

      return CertificateValidator.IsValid(certificate);
    }

    static bool IsValidHostName(string senderHostName, X509Certificate certificate)
    {
      string certHostName = CertificateHostValidator.GetCertificateHostName(certificate);
      
      ValidatorLogger.Log.DebugFormat("Certificate host name validation. Host:{0}. Certificate host:{1}", senderHostName, certHostName);

      // With no sender host to compare, the name check passes only for a certificate issued to one
      // of two fixed host names.
      if (senderHostName == null)
      {
        return IsPlasticHostCertificate(certHostName);
      }

      // An exact match ignoring case passes at once. Otherwise CertificateHostValidator gets the
      // final say.
      if (senderHostName.Equals(certHostName,
            StringComparison.OrdinalIgnoreCase))
      {
        return true;
      }

      return CertificateHostValidator.IsValidCertificateHost(
          senderHostName, certHostName);
    }

    static bool IsPlasticHostCertificate(string certHostName)
    {
      return certHostName.Equals(
          "www.scm-vendor.example",
          StringComparison.OrdinalIgnoreCase) ||

          certHostName.Equals(
              "cloud.scm-vendor.example",
              StringComparison.OrdinalIgnoreCase);
    }

    static string GetSenderHostName(object sender)
    {
      if (sender is HttpWebRequest)
      {
        HttpWebRequest request = (HttpWebRequest)sender;

        return request.Address == null ? null : request.Address.Host;
      }

      if (sender is SslStream)
      {
        // SslStream sender doesn't contain the host name. 
        // Ignore it for now
        return null;
      }

      return null;
    }
  }
}
