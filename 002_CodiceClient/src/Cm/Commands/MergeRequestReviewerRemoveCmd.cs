/*
 * Adapts ReviewerRemoveCmd to merge requests by supplying its usage-event name and its localized
 * description, usage and help resources. Parsing and removal logic stay in the inherited command.
 */
#nullable disable

using Codice.Client.Common.EventTracking;
using Codice.Client.Commands;
using Codice.CM.Common;

namespace Codice.Client.Cm.Commands
{
    internal class MergeRequestReviewerRemoveCmd : ReviewerRemoveCmd
    {
        /// <summary>
        /// The label recorded with the usage event whenever the inherited command reports its use.
        /// </summary>
        protected override string FeatureUseEvent
        {
            get
            {
                return "remove merge request reviewer";
            }
        }

        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_MERGEREQUEST_REVIEWER_REMOVE");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_MERGEREQUEST_REVIEWER_REMOVE");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_MERGEREQUEST_REVIEWER_REMOVE");
        }
    }
}
