/*
 * Shows a warning dialog with the message, a blank line and a localized hint about copying the
 * text.
 */
using System;

using Codice.Client.Common;

namespace VcsTray.Vfs
{
    internal static class ShowMessage
    {
        internal static void ShowWarning(string message)
        {
            string msg = string.Format("{0}{1}{1}{2}",
                message,
                Environment.NewLine,
                Localization.Get().GetString(Localization.Name.PressCtrlCToCopy));

            GuiMessage.ShowWarning(msg);
        }
    }
}
