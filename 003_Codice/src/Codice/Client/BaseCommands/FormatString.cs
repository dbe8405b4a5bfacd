/*
 * Chooses a display format: an empty or null console format falls back to the default, a console
 * format that formats cleanly with the given parameters is returned unchanged, and one that fails
 * to format raises CmClientException.
 */
using System;

using Codice.Client.Common;

namespace Codice.Client.BaseCommands
{
    public class FormatString
    {
        public static string GetInfoFormatString(
            string consoleFormat, string defaultFormat, params object[] displayParams)
        {
            if (string.IsNullOrEmpty(consoleFormat))
                return defaultFormat;

            try
            {
                // The formatted result is discarded; the call only checks that placeholders
                // resolve, e.g. "{2}" with two parameters throws and becomes
                // INVALID_FORMAT_STRING.
                string.Format(consoleFormat, displayParams);
                return consoleFormat;
            }
            catch (Exception)
            {
                throw new CmClientException("INVALID_FORMAT_STRING");
            }
        }
    }
}
