/*
 * Console command that passes one or more paths to UndoChangeCmdImpl, using the workspace of the
 * first path. mResult starts at 0 and becomes 1 when a CmException escapes or when the
 * implementation reports a per-item exception through NotifyException. A run can therefore finish
 * every item yet still return 1.
 */
using System;

using Codice.CM.Common;
using Codice.Client.BaseCommands;
using Codice.Client.Commands;
using Codice.Client.Common;

namespace Codice.Client.Cm.Commands
{
    internal class UndoChangeCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_UNDOCHANGE");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_UNDOCHANGE");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_UNDOCHANGE");
        }

        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier notifier = this;

            string[] optionalOptions = new string[]
                { "-R", "-r", "--recursive", "--format", "--errorformat" };
            if (!CheckCommandOptions.Check(cla, optionalOptions, out string errorOption))
            {
                notifier.NotifyError(errorOption);
                return 1;
            }

            // The default output layout is localized, and the trailing 0 goes with the code
            // placeholder.
            mOutputFormat = FormatString.GetInfoFormatString(
                cla["--format"],
                BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.PRINT_FORMAT_CODE_MESSAGE),
                "path", 0);

            // Errors default to "{1}", which prints only the exception text and not the path.
            mErrorFormat = FormatString.GetInfoFormatString(
                cla["--errorformat"],
                "{1}",
                "path", "exception");

            string[] paths = cla.GetPathsFromArguments();

            // The count is checked after GetPathsFromArguments has read the arguments, so no paths
            // means usage and 1.
            if (cla.ArgumentReadCount() < 1)
            {
                notifier.NotifyError(GetUsage(cla));
                return 1;
            }

            try
            {
                // All paths are treated as belonging to one workspace, taken from paths[0].
                WorkspaceInfo wkInfo = GetWorkspaceFromPath(paths[0]);
                UndoChangeCmdImpl undoChangeCmdImpl = new UndoChangeCmdImpl(this);
                undoChangeCmdImpl.UndoChange(wkInfo, paths);
            }
            catch (CmException ex)
            {
                notifier.NotifyError(ex.Message);
                mResult = 1;
            }

            return mResult;
        }

        protected override void DoDisplayObject(object obj)
        {
            // Displayed objects are written with NotifyError, and the code argument is fixed at 0.
            NotifyError(string.Format(
                mOutputFormat, obj, 0));
        }

        public override void NotifyException(
            Exception ex, object obj)
        {
            // The message goes through Localization first; it is then formatted with the item as
            // {0} and the text as {1}, and the exit code becomes 1.
            string exceptionText = Localization.GetCorrectExceptionMessage(ex.Message);
            mResult = 1;
            NotifyError(string.Format(mErrorFormat, obj, exceptionText));
        }

        string mOutputFormat;
        string mErrorFormat;
        int mResult = 0;
    }
}
