/*
 * Specializes the inherited review command for code reviews. It supplies two feature-use event
 * names and the description, usage and help texts looked up by code-review resource keys.
 */
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.CM.Common;

namespace Codice.Client.Cm.Commands
{
    internal class CodeReviewReviewCmd : ReviewCmd
    {
        /// <summary>
        /// Event name for updating a reviewer's status.
        /// </summary>
        protected override string FeatureUseEvent
        {
            get { return "update code review reviewer status"; }
        }

        /// <summary>
        /// A separate event name for re-requesting a review, so the two actions are reported apart.
        /// </summary>
        protected override string ReRequestFeatureUseEvent
        {
            get { return "rerequest code review"; }
        }

        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_CODEREVIEW_REVIEW");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_CODEREVIEW_REVIEW");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_CODEREVIEW_REVIEW");
        }
    }
}
