/*
 * Prints the language returned by GetClientLanguage.ToUse() in angle brackets (a value X prints
 * "<X>") and applies that language to BaseCommandsLocalization. All three help strings are empty.
 */
using System;

using Codice.Client.BaseCommands;
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.CM.Common;

namespace Codice.Client.Cm.Commands
{
    internal class GetLanguageCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            // This command is undocumented
            return string.Empty;
        }
        protected override string DoGetUsage()
        {
            // This command is undocumented
            return string.Empty;
        }
        protected override string DoGetHelp()
        {
            // This command is undocumented
            return string.Empty;
        }

        public override int Execute(CommandLineArguments cla)
        {
            try
            {
                NotifyMessage(string.Format("<{0}>", GetClientLanguage.ToUse()));

                BaseCommandsLocalization.SetLanguage(GetClientLanguage.ToUse());

                return 0;
            }
            catch (Exception ex)
            {
                // A failure is printed with NotifyMessage, not NotifyError, after passing the text
                // through Localization.GetCorrectExceptionMessage, and the command returns 1.
                NotifyMessage(string.Format("{0}", Localization.GetCorrectExceptionMessage(ex.Message)));

                return 1;
            }
        }
    }
}
