/*
 * Specializes the inherited reviewer-add command for code reviews. It supplies the feature-use
 * event name and the description, usage and help texts looked up by code-review resource keys.
 */
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.CM.Common;

namespace Codice.Client.Cm.Commands
{
    internal class CodeReviewReviewerAddCmd : ReviewerAddCmd
    {
        /// <summary>
        /// Reached through the 'add' verb of the code review reviewer command.
        /// </summary>
        protected override string FeatureUseEvent
        {
            get { return "add code review reviewer"; }
        }

        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_CODEREVIEW_REVIEWER_ADD");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_CODEREVIEW_REVIEWER_ADD");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_CODEREVIEW_REVIEWER_ADD");
        }
    }
}
