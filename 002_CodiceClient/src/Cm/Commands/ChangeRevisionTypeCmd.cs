/*
 * Changes the revision type of the paths given on the command line to the value of the -type or
 * --type option. Execute first validates the options and reads the type. It then takes the
 * remaining arguments one at a time, resolving each path's workspace and asking BaseCommandsImpl
 * to apply the change. It returns 1 on the first failure or when no path was given.
 */
using System.Text;

using Codice.CM.Common;

using Codice.Client.BaseCommands;
using Codice.Client.Commands;
using Codice.Client.Common;

namespace Codice.Client.Cm.Commands
{
    class ChangeRevisionTypeCmd : BaseConsoleCmd
    {
        #region implementation

        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_CHANGEREVISIONTYPE");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_CHANGEREVISIONTYPE");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_CHANGEREVISIONTYPE");
        }

        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier notifier = this;

            string sError;

            // Options outside this list are rejected here, and the checker's error text is
            // printed.
            if (!CheckCommandOptions.Check(cla, new string[] {
                "-type", "--type" }, out sError))
            {
                notifier.NotifyError(sError);
                return 1;
            }

            IBaseCommands impl = new BaseCommandsImpl();

            // When both spellings are present, -type wins.
            string sRevisionType = cla["-type"] != null ?
                cla["-type"] :
                cla["--type"];

            if (sRevisionType == null)
            {
                notifier.NotifyError(GetUsage(cla));
                return 1;
            }

            string sPath;
            while ((sPath = cla.ReadArgument()) != null)
            {
                try
                {
                    string changePath = Platform.GetPath(sPath);
                    // The workspace is looked up for each path rather than once for the whole
                    // command.
                    WorkspaceInfo wki = GetWorkspaceFromPath(changePath);
                    impl.ChangeRevisionType(wki, changePath, sRevisionType);
                }
                catch (CmException ce)
                {
                    // A failure ends the loop: paths already processed keep their new type, and
                    // later ones are never tried.
                    notifier.NotifyError(Localization.GetCorrectExceptionMessage(ce.Message));
                    return 1;
                }
            }

            // This is checked after the loop because only the count of arguments read shows
            // whether any path was supplied.
            if (cla.ArgumentReadCount() <= 0)
            {
                notifier.NotifyError(GetUsage(cla));
                return 1;
            }

            return 0;
        }

        #endregion
    }
}
