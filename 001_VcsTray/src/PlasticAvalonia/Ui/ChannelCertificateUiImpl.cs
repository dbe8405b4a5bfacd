/*
 * Implements the certificate prompts of the connection layer as yes/no questions under one shared
 * title. For a new or changed certificate, Ask puts the reason above the host, subject, issuer,
 * expiry and hash. A Yes then becomes AddToStore and a No becomes Cancel. A hostname mismatch
 * returns the user's answer directly as a bool.
 */
using Codice.Client.Common;
using Codice.CM.Common;

using PlasticPipe.Certificates;

namespace PlasticAvalonia.Ui
{
    /// <summary>
    /// Asks the user whether to trust a server's certificate that is new, has changed, or names
    /// another host.
    /// </summary>
    public class ChannelCertificateUiImpl : IChannelCertificateUI
    {
        CertOperationResult IChannelCertificateUI.AcceptNewServerCertificate(
            PlasticCertInfo serverCertificate)
        {
            return Ask("The server presents a certificate that is not trusted yet.",
                serverCertificate);
        }

        CertOperationResult IChannelCertificateUI.AcceptChangedServerCertificate(
            PlasticCertInfo serverCertificate)
        {
            return Ask("The certificate of the server has changed since it was trusted.",
                serverCertificate);
        }

        bool IChannelCertificateUI.AcceptInvalidHostname(string certHostname, string serverHostname)
        {
            return GuiMessage.ShowYesNoQuestion(
                TITLE,
                string.Format(
                    "The certificate is issued to '{0}', but the server is '{1}'. Connect anyway?",
                    certHostname, serverHostname));
        }

        static CertOperationResult Ask(string reason, PlasticCertInfo certificate)
        {
            // For a new certificate, the message opens with the "not trusted yet" reason and a
            // blank line. Then comes one "Name: value" line per field, and the trust question
            // follows after another blank line.
            string message = string.Format(
                "{0}\n\nHost: {1}\nSubject: {2}\nIssuer: {3}\nExpires: {4}\nHash: {5}\n\n" +
                "Trust it and add it to the store?",
                reason,
                certificate.Hostname,
                certificate.Subject,
                certificate.Issuer,
                certificate.ExpirationDateString,
                certificate.CertHashString);

            return GuiMessage.ShowYesNoQuestion(TITLE, message) ?
                CertOperationResult.AddToStore :
                CertOperationResult.Cancel;
        }

        const string TITLE = "Server certificate";
    }
}
