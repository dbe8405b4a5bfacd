/*
 * Edits a merge request comment through CommentEditCmd, supplying only merge-request help texts
 * and a FeatureUseEvent label.
 */
using Codice.CM.Common;
using Codice.Client.Commands;

namespace Codice.Client.Cm.Commands
{
    class MergeRequestCommentEditCmd : CommentEditCmd
    {
        /// <summary>
        /// A fixed label that CommentEditCmd reads in place of its own.
        /// </summary>
        protected override string FeatureUseEvent { get { return "edit merge request comment"; } }

        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString(
                "CMD_DESCRIPTION_MERGEREQUEST_COMMENT_EDIT");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString(
                "CMD_USAGE_MERGEREQUEST_COMMENT_EDIT");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString(
                "CMD_HELP_MERGEREQUEST_COMMENT_EDIT");
        }
    }
}
