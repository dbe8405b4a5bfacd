/*
 * Specializes the inherited comment-delete command for code reviews. It supplies the feature-use
 * event name and the description, usage and help texts looked up by code-review resource keys.
 */
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.CM.Common;

namespace Codice.Client.Cm.Commands
{
    internal class CodeReviewCommentDeleteCmd : CommentDeleteCmd
    {
        /// <summary>
        /// Reached through the 'delete' or 'rm' verb of the code review comment command.
        /// </summary>
        protected override string FeatureUseEvent
        {
            get { return "delete code review comment"; }
        }

        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_CODEREVIEW_COMMENT_DELETE");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_CODEREVIEW_COMMENT_DELETE");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_CODEREVIEW_COMMENT_DELETE");
        }
    }
}
