/*
 * Specializes the inherited comment-add command for code reviews. It supplies the feature-use
 * event name and looks up its description, usage and help texts by code-review resource keys.
 */
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.CM.Common;

namespace Codice.Client.Cm.Commands
{
    internal class CodeReviewCommentAddCmd : CommentAddCmd
    {
        /// <summary>
        /// Event name reported for each use of this command.
        /// </summary>
        protected override string FeatureUseEvent
        {
            get { return "comment code review"; }
        }

        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_CODEREVIEW_COMMENT_ADD");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_CODEREVIEW_COMMENT_ADD");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_CODEREVIEW_COMMENT_ADD");
        }
    }
}
