/*
 * Adapts ReviewerListCmd to merge requests by supplying its usage-event name and its localized
 * description, usage and help resources. Listing and argument handling stay in the inherited
 * command.
 */
#nullable disable
using Codice.CM.Common;
using Codice.Client.Common.EventTracking;
using Codice.Client.Commands;

namespace Codice.Client.Cm.Commands
{
    internal class MergeRequestReviewerListCmd : ReviewerListCmd
    {
        /// <summary>
        /// The label recorded with the usage event; this class is reached through both the list and
        /// ls subcommand words.
        /// </summary>
        protected override string FeatureUseEvent
        {
            get
            {
                return "list merge request reviewers";
            }
        }

        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_MERGEREQUEST_REVIEWER_LIST");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_MERGEREQUEST_REVIEWER_LIST");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_MERGEREQUEST_REVIEWER_LIST");
        }
    }
}
