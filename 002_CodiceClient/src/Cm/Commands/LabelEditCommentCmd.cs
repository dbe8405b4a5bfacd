/*
 * Replaces a label's comment in the current repository. EditCommentArguments.TryRead takes the
 * label and the new comment from the arguments, and Labeler.EditLabelComment applies them.
 */
using Codice.Client.BaseCommands;
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.Client.Common.FsNodeReaders;
using Codice.CM.Common;
using Codice.LogWrapper;
using Codice.Utils;

namespace Codice.Client.Cm.Commands
{
    internal class LabelEditCommentCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_LABEL_EDITCOMMENT");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_LABEL_EDITCOMMENT");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_LABEL_EDITCOMMENT");
        }

        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier notifier = this;

            string strError;
            // On an option error, the usage text follows the error message.
            if (!CheckCommandOptions.Check(cla, null, out strError))
            {
                notifier.NotifyError(strError);
                notifier.NotifyError(GetUsage(cla));
                return 1;
            }

            string label;
            string comment;

            if (!EditCommentArguments.TryRead(cla, out label, out comment, out strError))
            {
                // When TryRead fails without its own message, the usage text is printed instead.
                notifier.NotifyError(strError ?? GetUsage(cla));
                return 1;
            }

            Labeler.EditLabelComment(
                GetCurrentRepository(), label, comment, UnityOrgResolver);

            return 0;
        }
    }
}
