/*
 * Specializes the inherited ReviewCmd for merge requests. It supplies the two usage-event names
 * and the localized description, usage and help text, while argument handling and the review
 * action itself stay in ReviewCmd.
 */
#nullable disable
using Codice.Client.Common.EventTracking;
using Codice.Client.Commands;
using Codice.CM.Common;

namespace Codice.Client.Cm.Commands
{
    internal class MergeRequestReviewCmd : ReviewCmd
    {
        protected override string FeatureUseEvent
        {
            get
            {
                return "update merge request reviewer status";
            }
        }

        /// <summary>
        /// Second event name, kept distinct from FeatureUseEvent, used for the re-request case.
        /// </summary>
        protected override string ReRequestFeatureUseEvent
        {
            get
            {
                return "rerequest merge request review";
            }
        }

        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_MERGEREQUEST_REVIEW");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_MERGEREQUEST_REVIEW");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_MERGEREQUEST_REVIEW");
        }
    }
}
