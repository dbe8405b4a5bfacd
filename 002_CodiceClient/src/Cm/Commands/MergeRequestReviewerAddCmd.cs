/*
 * Adapts ReviewerAddCmd to merge requests by supplying its usage-event name and its localized
 * description, usage and help resources. All argument parsing and execution stay in
 * ReviewerAddCmd.
 */
#nullable disable

using Codice.Client.Commands;
using Codice.CM.Common;
using Codice.Client.Common.EventTracking;

namespace Codice.Client.Cm.Commands
{
    internal class MergeRequestReviewerAddCmd : ReviewerAddCmd
    {
        /// <summary>
        /// The label recorded with the usage event whenever the inherited command reports its use.
        /// </summary>
        protected override string FeatureUseEvent
        {
            get
            {
                return "add merge request reviewer";
            }
        }

        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_MERGEREQUEST_REVIEWER_ADD");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_MERGEREQUEST_REVIEWER_ADD");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_MERGEREQUEST_REVIEWER_ADD");
        }
    }
}
