/*
 * Maps an exception from a foreign repository request to the message shown to the user. Windows
 * and macOS always get the exception's own message. On other platforms, a MissingMethodException
 * is replaced by a fixed explanation, and so is a WebException on an https URL whose text matches
 * a TLS handshake failure.
 */
using System;
using System.Net;

using Codice.Utils;

namespace Codice.Foreign
{
    internal static class CheckMonoTlsError
    {
        internal static string GetMessageFromException(Exception e, string url)
        {
            if (PlatformIdentifier.IsWindows() || PlatformIdentifier.IsMac())
                return e.Message;

            if (e is MissingMethodException)
                return HTTP_CLIENT_MONO_ERROR;

            // The prefix test is case-sensitive, so only lowercase "https:" URLs reach the TLS
            // check.
            if(!url.StartsWith("https:") || !(e is WebException))
                return e.Message;

            return IsTlsIncompatibilityMessage(e.Message) ?
                TLS_INCOMPATIBILITY_MONO_ERROR : e.Message;
        }

        static bool IsTlsIncompatibilityMessage(string message)
        {
            return message.Contains("SecureChannelFailure") && 
                   message.Contains("authentication or decryption has failed");
        }

        const string HTTP_CLIENT_MONO_ERROR = "The current git repo uses GitHub LFS. Unfortunately, it's not supported in our Linux version due to mono incompatibilities";

        const string TLS_INCOMPATIBILITY_MONO_ERROR = "Unable to establish a HTTPS connection. Most likely the target server only supports TLSv1.2, but mono version we currently use doesn't";
    }
}
