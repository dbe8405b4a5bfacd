/*
 * Deletes a merge request comment through CommentDeleteCmd, supplying only merge-request help
 * texts and a FeatureUseEvent label.
 */
using Codice.CM.Common;
using Codice.Client.Commands;

namespace Codice.Client.Cm.Commands
{
    class MergeRequestCommentDeleteCmd : CommentDeleteCmd
    {
        /// <summary>
        /// A fixed label that CommentDeleteCmd reads in place of its own.
        /// </summary>
        protected override string FeatureUseEvent { get { return "delete merge request comment"; } }

        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString(
                "CMD_DESCRIPTION_MERGEREQUEST_COMMENT_DELETE");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString(
                "CMD_USAGE_MERGEREQUEST_COMMENT_DELETE");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString(
                "CMD_HELP_MERGEREQUEST_COMMENT_DELETE");
        }
    }
}
