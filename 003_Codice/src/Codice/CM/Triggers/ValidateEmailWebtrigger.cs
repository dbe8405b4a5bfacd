/*
 * Checks that every address in an email web trigger payload parses as a MailAddress, and reports
 * the ones that don't in a single message.
 */
using System;
using System.Linq;
using System.Net.Mail;

namespace Codice.CM.Triggers
{
    public static class ValidateEmailWebtrigger
    {
        public static bool FromPayload(string payload, out string errorMessage)
        {
            string[] emails = EmailWebTriggerClient.GetEmailsFromPayload(payload);
            return TryValidateEmailWebtriggerEmailList(
                emails,
                out errorMessage);
        }

        static bool TryValidateEmailWebtriggerEmailList(
            string[] emails,
            out string errorMessage)
        {
            // An empty address list passes; otherwise errorMessage lists each rejected address, as
            // in "Invalid email(s): bob, x@".
            var invalidEmails = emails.Where(IsInvalidEmail).ToList();
            if (!invalidEmails.Any())
            {
                errorMessage = string.Empty;
                return true;
            }

            errorMessage = "Invalid email(s): " + string.Join(", ", invalidEmails.ToArray());
            return false;
        }

        static bool IsInvalidEmail(string email)
        {
            try
            {
                // Only a FormatException from MailAddress counts as invalid; other exceptions
                // propagate.
                new MailAddress(email);
                return false;
            }
            catch (FormatException)
            {
                return true;
            }
        }
    }
}
