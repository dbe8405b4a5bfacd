/*
 * Prompts on the console about a server certificate: whether to accept a new one, a changed one,
 * or one whose hostname does not match. Each answer becomes a result. Both certificate prompts
 * share one path: the certificate fields are formatted into a localized message and shown, then a
 * single-letter answer is read and mapped. Output goes to the injected printer and input comes
 * from the injected reader when they are set, and to System.Console otherwise, so the setters can
 * be called any time before a prompt.
 */
using System;

using PlasticPipe.Certificates;

using Codice.CM.Common;
using Codice.Client.Common;

namespace Codice.Client.Cm
{
    public class CertificateUiImpl : IChannelCertificateUI
    {
        public CertOperationResult AcceptNewServerCertificate(
            PlasticCertInfo serverCertificate)
        {
            return GetUserResponse(
                CmLocalization.Name.CmNewCertificatePrompt,
                CmLocalization.Name.CmNewCertificate,
                serverCertificate);
        }

        public CertOperationResult AcceptChangedServerCertificate(
            PlasticCertInfo serverCertificate)
        {
            return GetUserResponse(
                CmLocalization.Name.CmExistingCertificateChangedPrompt,
                CmLocalization.Name.CmExistingCertificateChanged,
                serverCertificate);
        }

        public bool AcceptInvalidHostname(
            string certHostname, string serverHostname)
        {
            // The certificate's hostname and the server's hostname fill the localized template's
            // first and second placeholders, in that order.
            string text = string.Format(
                CmLocalization.GetString(
                    CmLocalization.Name.CmInvalidCertificateHostname),
                certHostname,
                serverHostname);

            string prompt = CmLocalization.GetString(
                CmLocalization.Name.CmInvalidCertificateHostnamePrompt);

            WriteLine(text);

            char cResult = GetUserResponse(prompt, validOptions: new char[] { 'y', 'n' });

            // Only 'y' accepts. Both 'n' and an empty answer, which comes back as ' ', reject.
            return (cResult == 'y');
        }

        public void SetConsolePrinter(IConsolePrinter printer)
        {
            mConsolePrinter = printer;
        }

        public void SetConsoleReader(Client.Common.IConsoleReader reader)
        {
            mConsoleReader = reader;
        }

        void WriteLine(string msg)
        {
            if (mConsolePrinter == null)
            {
                Console.WriteLine(msg);
                return;
            }
            mConsolePrinter.WriteLine(msg);
        }

        void Write(string msg)
        {
            if (mConsolePrinter == null)
            {
                Console.Write(msg);
                return;
            }
            mConsolePrinter.Write(msg);
        }

        string ReadLine()
        {
            if (mConsoleReader == null)
                return Console.ReadLine();
            return mConsoleReader.ReadLine();
        }

        /// <summary>
        /// The localized template receives six values in a fixed order, subject through certificate
        /// hash as {0} to {5}, so reordering them shifts what each placeholder shows. The answer
        /// 'c' maps to Cancelled, and so do an empty line and end of input, which both arrive as '
        /// '.
        /// </summary>
        CertOperationResult GetUserResponse(
            CmLocalization.Name promptKey,
            CmLocalization.Name textKey,
            PlasticCertInfo serverCertificate)
        {
            string text = string.Format(
                CmLocalization.GetString(textKey),
                serverCertificate.Subject,
                serverCertificate.Issuer,
                serverCertificate.Format,
                serverCertificate.ExpirationDateString,
                serverCertificate.KeyAlgorithm,
                serverCertificate.CertHashString);

            string prompt = CmLocalization.GetString(promptKey);

            WriteLine(text);

            char cResult = GetUserResponse(prompt, validOptions: new char[] { 'y', 'n', 'c' });

            switch (cResult)
            {
                case 'y': return CertOperationResult.Accepted;
                case 'n': return CertOperationResult.Rejected;
                default: return CertOperationResult.Cancelled;
            }
        }

        /// <summary>
        /// Loops until the first character of the lower-cased reply is one of validOptions,
        /// printing a localized error after each miss. Only that character counts, so "Yes" reads
        /// as 'y'. A null or empty reply ends the loop at once with ' ', which matches no option.
        /// </summary>
        char GetUserResponse(string prompt, params char[] validOptions)
        {
            while (true)
            {
                Write(prompt);

                string response = ReadLine();

                if (string.IsNullOrEmpty(response))
                    return ' ';

                char cRes = response.ToLower()[0];

                foreach (char validOption in validOptions)
                {
                    if (validOption == cRes)
                        return validOption;
                }

                WriteLine(CmLocalization.GetString(
                    CmLocalization.Name.CmInvalidCertuiResponse));
            }
        }

        IConsolePrinter mConsolePrinter;
        Common.IConsoleReader mConsoleReader;
    }
}
