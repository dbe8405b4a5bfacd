/*
 * Console command that writes a support bundle zip, either to the path given as its first argument
 * or to a temporary .zip path. The actual work is done by SupportBundleCmdImpl, which receives
 * this command. Its boolean result becomes exit code 0 or 1.
 */
using Codice.Client.BaseCommands;
using Codice.Client.Common;
using Codice.Client.Commands;
using Codice.CM.Common;

namespace Codice.Client.Cm.Commands
{
    class SupportBundleCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_SUPPORT_BUNDLE");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_SUPPORT_BUNDLE");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_SUPPORT_BUNDLE");
        }

        public override int Execute(CommandLineArguments cla)
        {
            string errorMessage;
            if (!CheckCommandOptions.Check(cla, null, out errorMessage))
            {
                this.NotifyError(errorMessage);
                return 1;
            }

            string zipFilePath = cla.ReadArgument();

            // An empty argument is treated the same as a missing one, so a temporary file path
            // with a .zip extension is used.
            if (string.IsNullOrEmpty(zipFilePath))
            {
                zipFilePath = BaseServices.GetTmpFilePathWithExtension(".zip");
            }

            try
            {
                SupportBundleCmdImpl supportCmdImpl = new SupportBundleCmdImpl(this);
                return supportCmdImpl.CreateSupportBundle(zipFilePath) ? 0 : 1;
            }
            catch (CmException e)
            {
                this.NotifyError(e.Message);
                return 1;
            }
        }
    }
}
