/*
 * Changes a branch's comment. After option checking, EditCommentArguments reads the branch spec
 * and the new comment, and BranchCmdImpl applies them against the current repository. It returns 1
 * on bad input and 0 otherwise.
 */
using Codice.CM.Common;
using Codice.Client.BaseCommands;
using Codice.Client.Commands;
using Codice.Client.Common;

namespace Codice.Client.Cm.Commands
{
    internal class BranchEditCommentCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_BRANCH_EDITCOMMENT");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_BRANCH_EDITCOMMENT");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_BRANCH_EDITCOMMENT");
        }

        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier cmdNotifier = this;

            string errorMessage;
            if (!CheckCommandOptions.Check(cla, null, out errorMessage))
            {
                cmdNotifier.NotifyError(errorMessage);
                cmdNotifier.NotifyError(GetUsage(cla));
                return 1;
            }

            if (!EditCommentArguments.TryRead(
                cla,
                out string branchSpecText,
                out string commentText,
                out errorMessage))
            {
                // TryRead may fail without a message, and usage is printed in that case.
                cmdNotifier.NotifyError(errorMessage ?? GetUsage(cla));
                return 1;
            }

            BranchCmdImpl impl = new BranchCmdImpl(cmdNotifier);

            // The current repository is null outside a workspace; resolving the spec is left to
            // BranchCmdImpl.
            impl.EditBranchComment(
                GetCurrentRepository(),
                branchSpecText,
                commentText,
                UnityOrgResolver);

            return 0;
        }
    }
}
