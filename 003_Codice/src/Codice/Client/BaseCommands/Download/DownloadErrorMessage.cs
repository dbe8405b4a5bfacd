/*
 * Builds the text stored in a file's error field: the localized exception message, plus the stack
 * trace after a space when the client config enables stack dumps.
 */
using System;

using Codice.Client.Common;
using Codice.CM.Common;

namespace Codice.Client.BaseCommands.Download
{
    internal static class DownloadErrorMessage
    {
        internal static string GetFromException(Exception ex)
        {
            string result = Localization.GetCorrectExceptionMessage(ex.Message);
            if (!ClientConfig.Get().DumpStackTrace())
                return result;

            return result + " " + ex.StackTrace;
        }
    }
}
