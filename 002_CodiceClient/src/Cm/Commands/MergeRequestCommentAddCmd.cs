/*
 * Adds a comment to a merge request by reusing CommentAddCmd, overriding only its help texts and
 * its FeatureUseEvent label.
 */
using Codice.CM.Common;
using Codice.Client.Commands;

namespace Codice.Client.Cm.Commands
{
    class MergeRequestCommentAddCmd : CommentAddCmd
    {
        /// <summary>
        /// A fixed label that CommentAddCmd reads in place of its own.
        /// </summary>
        protected override string FeatureUseEvent { get { return "comment merge request"; } }

        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString(
                "CMD_DESCRIPTION_MERGEREQUEST_COMMENT_ADD");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString(
                "CMD_USAGE_MERGEREQUEST_COMMENT_ADD");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString(
                "CMD_HELP_MERGEREQUEST_COMMENT_ADD");
        }
    }
}
