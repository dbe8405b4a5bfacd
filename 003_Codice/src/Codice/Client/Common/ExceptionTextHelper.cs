/*
 * Turns an exception and its inner chain into one localized display string, empty for null.
 */
using System;

using Codice.CM.Common;

namespace Codice.Client.Common
{
    public class ExceptionTextHelper
    {
        public static string GetExceptionText(Exception ex)
        {
            if (ex == null)
                return "";

            return GetExceptionText(ex, 0);
        }

        /// <summary>
        /// Below the top level, intermediate messages are skipped: a chain A→B→C with distinct
        /// messages yields "A\r\nC". Descent stops early once a message already contains its inner
        /// exception's localized message.
        /// </summary>
        static string GetExceptionText(Exception ex, int level)
        {
            string message = Localization.GetCorrectExceptionMessage(ex.Message);

            if (ex.InnerException == null)
                return message;

            if (message.Contains(Localization.GetCorrectExceptionMessage(ex.InnerException.Message)))
                return message;

            if (level == 0)
                return message + "\r\n" + GetExceptionText(ex.InnerException, level + 1);

            return GetExceptionText(ex.InnerException, level + 1) ?? "";
        }
    }
}
